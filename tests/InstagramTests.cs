/*
 * Starts the Instagram stub once per test class on a real port, then builds a fresh example site
 * for each test that points at the stub and at its own temporary SQLite file. Connect drives the
 * OAuth redirects by hand, so it must run before any endpoint that needs a token. Tests then check
 * the saved token by resolving the token store in a new DI scope. Tests run one at a time because
 * the in-memory store is shared across the process, so a test using it could see another test's
 * token.
 */
extern alias InstagramStub;

using System.Net;
using System.Net.Http.Json;
using DalsaTra.Components;
using DalsaTra.Contracts;
using DalsaTra.Example;
using DalsaTra.Exceptions;
using DalsaTra.Models;
using DalsaTra.Options;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// InstagramInMemoryTokenStore keeps one token for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalsaTra.Tests
{
    // The library calls Instagram with its own HttpClient, so the stand-in listens on a real port.
    public class InstagramStubFixture : IDisposable
    {
        /// <summary>
        /// The extern alias separates the stub's top-level Program from the example's Program,
        /// which has the same global name. The example site is reached through its DbContext type
        /// instead.
        /// </summary>
        private readonly WebApplicationFactory<InstagramStub::Program> _stub = new();

        public string Url { get; }

        public InstagramStubFixture()
        {
            // Port 0 lets the OS pick a free port. StartServer must run before the address is
            // read.
            _stub.UseKestrel(0);
            _stub.StartServer();
            // The client's base address carries the bound port. It is stored without a trailing
            // slash as the base URL for both Instagram settings.
            Url = _stub.CreateClient().BaseAddress!.ToString().TrimEnd('/');
        }

        public void Dispose() => _stub.Dispose();
    }

    // The example site, pointed at the stand-in and at a database file of its own.
    public class ExampleSite : WebApplicationFactory<InstagramExampleDbContext>
    {
        private readonly Dictionary<string, string> _settings;

        public ExampleSite(Dictionary<string, string> settings)
        {
            _settings = settings;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            foreach (var (key, value) in _settings)
            {
                // These values override appsettings, so each site uses the stub's URL and its own
                // database file.
                builder.UseSetting(key, value);
            }
        }

        /// <summary>
        /// Automatic redirects are off so that each Location header can be read. The first redirect
        /// leads to the stub on a real port, which this in-memory client cannot reach.
        /// </summary>
        public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions
        {
            BaseAddress = new Uri("https://localhost"),
            AllowAutoRedirect = false
        });
    }

    public class InstagramTests : IClassFixture<InstagramStubFixture>
    {
        private readonly InstagramStubFixture _stub;

        public InstagramTests(InstagramStubFixture stub)
        {
            _stub = stub;
        }

        private ExampleSite Site(params string[] settings)
        {
            // A new file name per site keeps tokens saved by one test out of another test's
            // DbContext store.
            var all = new Dictionary<string, string>
            {
                ["Instagram:ApiBaseUrl"] = _stub.Url,
                ["Instagram:GraphBaseUrl"] = _stub.Url,
                ["ConnectionStrings:Instagram"] = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}"
            };
            foreach (var setting in settings)
            {
                // Each argument is "key=value". A key that is already present, such as a
                // connection string, is replaced, and a new key is added, for example
                // "TokenStore=Memory" gives TokenStore the value Memory.
                all[setting.Split('=')[0]] = setting.Split('=')[1];
            }
            return new ExampleSite(all);
        }

        // Walks the OAuth flow as a browser does: the site's challenge, the stand-in's approval, the callback.
        private static async Task<HttpResponseMessage> Connect(HttpClient browser)
        {
            // The challenge answers with a redirect to the stub's /oauth/authorize, carrying the
            // client id, redirect_uri and state.
            var challenge = await browser.GetAsync("/login");
            // A separate real client is needed because the stub listens on Kestrel. Redirects are
            // off so the client stops at the stub's redirect back to the callback.
            using var instagram = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var approval = await instagram.GetAsync(challenge.Headers.Location);
            // Only the path and query go to the site's client, which keeps the cookie set at the
            // challenge. The OAuth handler needs that cookie to accept the state on the callback.
            return await browser.GetAsync(approval.Headers.Location!.PathAndQuery);
        }

        private static async Task<InstagramToken?> StoredToken(ExampleSite site)
        {
            // The store is scoped, so a new scope per call reads what was last persisted rather
            // than a cached instance.
            using var scope = site.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IInstagramTokenStore>().GetToken();
        }

        [Fact]
        public async Task Connecting_StoresALongLivedToken()
        {
            using var site = Site();
            var callback = await Connect(site.Browser());

            Assert.Equal("/profile", callback.Headers.Location!.OriginalString);
            var token = await StoredToken(site);
            Assert.NotNull(token);
            // The stub grants expires_in 5184000 seconds, which is 60 days. The lower bound of
            // 59.9 days leaves room for the time between saving and checking.
            Assert.InRange(token.ExpirationTime, DateTime.UtcNow.AddDays(59.9), DateTime.UtcNow.AddDays(60));
        }

        [Fact]
        public async Task LatestPosts_AreNewestFirstAndCachedPerCount()
        {
            using var site = Site();
            var browser = site.Browser();
            await Connect(browser);

            var posts = (await browser.GetFromJsonAsync<List<InstagramPost>>("/posts?count=2"))!;
            Assert.Equal(new[] { "18000000000000003", "18000000000000002" }, posts.Select(p => p.Id));
            Assert.Equal("VIDEO", posts[0].MediaType);
            Assert.Equal(new DateTime(2024, 5, 7, 8, 15, 0), posts[0].Timestamp.ToUniversalTime());

            // Without a token, only a count already fetched is answered, from the cache.
            await browser.PostAsync("/disconnect", null);
            // The uncached count needs the API, and with no token the client throws
            // InstagramConnectException, which the example's middleware turns into this 503.
            Assert.Equal(2, (await browser.GetFromJsonAsync<List<InstagramPost>>("/posts?count=2"))!.Count);
            var uncached = await browser.GetAsync("/posts?count=3");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, uncached.StatusCode);
        }

        [Fact]
        public async Task Profile_IsTheConnectedAccount()
        {
            using var site = Site();
            var browser = site.Browser();
            await Connect(browser);

            var profile = await browser.GetFromJsonAsync<InstagramUserProfile>("/profile");
            Assert.Equal("17841400000000001", profile!.Id);
            Assert.Equal("dalsatra.sample", profile.Username);
            Assert.Equal(3, profile.MediaCount);
        }

        [Fact]
        public async Task Middleware_RenewsOnlyATokenOlderThanRefreshInterval()
        {
            using var site = Site();
            var browser = site.Browser();
            await Connect(browser);
            var fresh = await StoredToken(site);

            // A token issued moments ago is younger than the interval, so this request must leave
            // it unchanged.
            await browser.GetAsync("/status");
            Assert.Equal(fresh!.Token, (await StoredToken(site))!.Token);

            // Eleven days old with the default interval of ten.
            using (var scope = site.Services.CreateScope())
            {
                // The age is set through ExpirationTime: a 60-day lifetime with 49 days left gives
                // 11 days. The update is written straight to the database, bypassing the store.
                await scope.ServiceProvider.GetRequiredService<InstagramExampleDbContext>().Set<InstagramToken>()
                    .ExecuteUpdateAsync(s => s.SetProperty(t => t.ExpirationTime, DateTime.UtcNow.AddDays(49)));
            }
            await browser.GetAsync("/status");
            var renewed = await StoredToken(site);
            Assert.NotEqual(fresh.Token, renewed!.Token);
            // The stub's refresh_access_token removes the old token and issues a new one with 60
            // days.
            Assert.True(renewed.ExpirationTime > DateTime.UtcNow.AddDays(59));
        }

        [Fact]
        public async Task ForcedRefresh_ReplacesAFreshToken()
        {
            using var site = Site();
            var browser = site.Browser();
            await Connect(browser);
            var before = await StoredToken(site);

            // With force set to true, even a fresh token is replaced.
            var refresh = await browser.PostAsync("/refresh", null);

            Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
            Assert.NotEqual(before!.Token, (await StoredToken(site))!.Token);
            // The stub has removed the old token, so this OK shows the site now uses the new one.
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/profile")).StatusCode);
        }

        [Fact]
        public async Task Disconnect_LeavesTheTokenExpired()
        {
            using var site = Site();
            var browser = site.Browser();
            await Connect(browser);
            // The anonymous object is serialized with the property name "expired" and no
            // whitespace, which this substring match relies on.
            Assert.Contains("\"expired\":false", await browser.GetStringAsync("/status"));

            await browser.PostAsync("/disconnect", null);

            Assert.Contains("\"expired\":true", await browser.GetStringAsync("/status"));
            var profile = await browser.GetAsync("/profile");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, profile.StatusCode);
            // The exception's message reaches the body through the example's middleware.
            Assert.Contains("No instagram token found.", await profile.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task DbContextStore_KeepsOneRowAndHidesAnExpiredToken()
        {
            using var site = Site();
            using var scope = site.Services.CreateScope();
            var store = scope.ServiceProvider.GetRequiredService<IInstagramTokenStore>();
            var db = scope.ServiceProvider.GetRequiredService<InstagramExampleDbContext>();

            await store.SaveToken(new InstagramToken { Token = "a", ExpirationTime = DateTime.UtcNow.AddDays(60) });
            await store.SaveToken(new InstagramToken { Token = "b", ExpirationTime = DateTime.UtcNow.AddDays(50) });

            // SqlQueryRaw for a scalar type needs the column aliased as Value. A count of 1 after
            // two saves shows that the second save replaced the first row.
            Assert.Equal(1, db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM InstagramTokens").AsEnumerable().Single());
            Assert.Equal("b", (await store.GetToken())!.Token);

            await store.SaveToken(new InstagramToken { Token = "c", ExpirationTime = DateTime.UtcNow.AddDays(-1) });
            // Token "c" is stored, but its ExpirationTime is a day in the past, so GetToken
            // returns null.
            Assert.Null(await store.GetToken());
        }

        [Fact]
        public async Task InMemoryStore_HoldsOneTokenForTheProcess()
        {
            using var site = Site("TokenStore=Memory");
            var browser = site.Browser();
            await Connect(browser);

            // A separate instance sees the token saved through the site's instance, so the stored
            // token is shared across instances in the process.
            var token = await new InstagramInMemoryTokenStore().GetToken();
            Assert.NotNull(token);
            Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync("/profile")).StatusCode);

            await browser.PostAsync("/disconnect", null);
            // Disconnecting through the site clears what every instance sees.
            Assert.Null(await new InstagramInMemoryTokenStore().GetToken());
        }

        [Fact]
        public void RefreshInterval_IsClampedToOneToThirtyDays()
        {
            // One hour is raised to the 1-day minimum, 45 days are lowered to the 30-day maximum,
            // and 5 days stay unchanged.
            Assert.Equal(TimeSpan.FromDays(1), new InstagramOptions { RefreshInterval = TimeSpan.FromHours(1) }.RefreshInterval);
            Assert.Equal(TimeSpan.FromDays(30), new InstagramOptions { RefreshInterval = TimeSpan.FromDays(45) }.RefreshInterval);
            Assert.Equal(TimeSpan.FromDays(5), new InstagramOptions { RefreshInterval = TimeSpan.FromDays(5) }.RefreshInterval);
        }

        [Fact]
        public async Task ExpiredToken_CanNotBeRenewedOrUsed()
        {
            using var site = Site("TokenStore=Memory");
            using var scope = site.Services.CreateScope();
            var manager = scope.ServiceProvider.GetRequiredService<InstagramTokenManager>();
            var client = scope.ServiceProvider.GetRequiredService<InstagramAccountClient>();
            // The token expired a minute ago. The manager must report it as expired and return
            // null, and refreshing or calling the API must throw.
            await new InstagramInMemoryTokenStore().SaveToken(
                new InstagramToken { Token = "old", ExpirationTime = DateTime.UtcNow.AddMinutes(-1) });

            Assert.True(await manager.IsExpired());
            Assert.Null(await manager.GetToken());
            await Assert.ThrowsAsync<InstagramConnectException>(() => manager.RefreshToken(force: true));
            await Assert.ThrowsAsync<InstagramConnectException>(() => client.GetLatestPostsAsync(1));
            await Assert.ThrowsAsync<InstagramConnectException>(() => client.GetUserDetails());
        }

        [Fact]
        public async Task UnknownToken_GivesInstagramConnectException()
        {
            using var site = Site();
            using var scope = site.Services.CreateScope();
            var client = scope.ServiceProvider.GetRequiredService<InstagramAccountClient>();
            // The stub never issued this token, so it answers with error 190, which the client
            // surfaces as InstagramConnectException.
            await scope.ServiceProvider.GetRequiredService<IInstagramTokenStore>().SaveToken(
                new InstagramToken { Token = "unknown", ExpirationTime = DateTime.UtcNow.AddDays(60) });

            await Assert.ThrowsAsync<InstagramConnectException>(() => client.GetLatestPostsAsync(1));
            await Assert.ThrowsAsync<InstagramConnectException>(() => client.GetUserDetails());
        }

        [Fact]
        public async Task ExtraScopes_AreRequestedOnceEach()
        {
            using var site = Site(
                "Instagram:ExtraScopes:0=instagram_business_manage_comments",
                "Instagram:ExtraScopes:1=instagram_business_manage_comments",
                "Instagram:ExtraScopes:2=instagram_business_basic");

            var challenge = await site.Browser().GetAsync("/login");

            var query = QueryHelpers.ParseQuery(challenge.Headers.Location!.Query);
            // The scope appears once even though ExtraScopes lists it twice. The expected value is
            // space-separated, with instagram_business_basic first.
            Assert.Equal("instagram_business_basic instagram_business_manage_comments", query["scope"].ToString());
        }
    }
}
