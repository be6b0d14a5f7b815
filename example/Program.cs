// Example site: connects one Instagram account through DalsaTra and shows one endpoint per job.
using DalsaTra;
using DalsaTra.Components;
using DalsaTra.Contracts;
using DalsaTra.Example;
using DalsaTra.Exceptions;
using DalsaTra.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
// Tests override keys in this section, such as ApiBaseUrl, GraphBaseUrl and ExtraScopes, through
// UseSetting.
builder.Services.AddInstagram(o => builder.Configuration.GetSection("Instagram").Bind(o));

builder.Services.AddDbContext<InstagramExampleDbContext>(o =>
    o.UseSqlite(builder.Configuration.GetConnectionString("Instagram")));
// Any other value, including a missing TokenStore key, selects the database-backed store.
if (builder.Configuration["TokenStore"] == "Memory")
{
    builder.Services.AddScoped<IInstagramTokenStore, InstagramInMemoryTokenStore>();
}
else
{
    builder.Services.AddScoped<IInstagramTokenStore, InstagramDbContextTokenStore<InstagramExampleDbContext>>();
}

var app = builder.Build();

// A scope is needed because the DbContext is scoped. EnsureCreated builds the token table that
// ConfigureInstagram adds to the model, before the first request reaches the store.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<InstagramExampleDbContext>().Database.EnsureCreated();
}

// This middleware is registered before the auto-refresh middleware and the endpoints, so an
// InstagramConnectException thrown by any of them becomes a 503 with an error body instead of a
// 500.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (InstagramConnectException e)
    {
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        await context.Response.WriteAsJsonAsync(new { error = e.Message });
    }
});
// The tests show that this renews a stored token older than the refresh interval on any request.
app.UseInstagramAutoRefreshToken();

app.MapGet("/login", () => Results.Challenge(
    new AuthenticationProperties { RedirectUri = "/profile" }, [DalsaTraSettings.AuthenticationScheme]));
// The count comes from the query string, and the tests show results cached per count.
app.MapGet("/posts", (InstagramAccountClient client, int count) => client.GetLatestPostsAsync(count));
app.MapGet("/profile", (InstagramAccountClient client) => client.GetUserDetails());
app.MapGet("/status", async (InstagramTokenManager tokens) => new { expired = await tokens.IsExpired() });
app.MapPost("/refresh", (InstagramTokenManager tokens) => tokens.RefreshToken(force: true));
app.MapPost("/disconnect", (InstagramTokenManager tokens) => tokens.DeleteToken());

app.Run();

namespace DalsaTra.Example
{
    public class InstagramExampleDbContext : DbContext
    {
        public InstagramExampleDbContext(DbContextOptions<InstagramExampleDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ConfigureInstagram();
        }
    }
}
