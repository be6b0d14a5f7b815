// Stand-in for Instagram's sign-in and Graph API, for local runs and tests: it is not Instagram. It
// serves only the calls that DalsaTra makes, for the client in appsettings.json and the sample
// account in account.json; codes and tokens are random strings kept in memory.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var app = WebApplication.CreateBuilder(args).Build();

var clientId = app.Configuration["ClientId"];
var clientSecret = app.Configuration["ClientSecret"];
var account = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "account.json")))!;
var media = account["media"]!.AsArray().Select(p => p!.AsObject())
    .OrderByDescending(p => (string?)p["timestamp"], StringComparer.Ordinal).ToList();

// Each code remembers the redirect_uri it was issued for.
var codes = new ConcurrentDictionary<string, string>();
var shortLivedTokens = new ConcurrentDictionary<string, bool>();
var longLivedTokens = new ConcurrentDictionary<string, bool>();

// Instagram's login page is not rebuilt: the known client is approved at once.
app.MapGet("/oauth/authorize", (string? client_id, string? redirect_uri, string? response_type, string? state) =>
{
    if (client_id != clientId || response_type != "code" || string.IsNullOrEmpty(redirect_uri))
    {
        return Error("Invalid platform app", 400);
    }
    var code = NewSecret();
    codes[code] = redirect_uri;
    return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri,
        new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
});

app.MapPost("/oauth/access_token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
    {
        return Error("Invalid client_id or client_secret", 101);
    }
    if (form["grant_type"] != "authorization_code"
        || !codes.TryRemove(form["code"].ToString(), out var redirectUri)
        || form["redirect_uri"] != redirectUri)
    {
        return Error("Invalid authorization code", 100);
    }
    var token = NewSecret();
    shortLivedTokens[token] = true;
    return Results.Json(new { access_token = token, user_id = (string?)account["id"] });
});

app.MapGet("/access_token", (string? grant_type, string? client_secret, string? access_token) =>
    grant_type != "ig_exchange_token" || client_secret != clientSecret
        ? Error("Invalid client_secret", 101)
        : shortLivedTokens.ContainsKey(access_token ?? "") ? LongLivedToken() : InvalidToken());

app.MapGet("/refresh_access_token", (string? grant_type, string? access_token) =>
    grant_type == "ig_refresh_token" && longLivedTokens.TryRemove(access_token ?? "", out _)
        ? LongLivedToken()
        : InvalidToken());

app.MapGet("/me", (string? fields, string? access_token) =>
    longLivedTokens.ContainsKey(access_token ?? "")
        ? Results.Json(Pick(new JsonObject
        {
            ["id"] = (string?)account["id"],
            ["username"] = (string?)account["username"],
            ["media_count"] = media.Count
        }, fields))
        : InvalidToken());

app.MapGet("/me/media", (string? fields, string? access_token, int? limit) =>
    longLivedTokens.ContainsKey(access_token ?? "")
        ? Results.Json(new { data = media.Take(limit ?? 25).Select(p => Pick(p, fields)) })
        : InvalidToken());

app.Run();

string NewSecret() => Guid.NewGuid().ToString("N");

IResult LongLivedToken()
{
    var token = NewSecret();
    longLivedTokens[token] = true;
    return Results.Json(new { access_token = token, token_type = "bearer", expires_in = 5184000 });
}

IResult InvalidToken() => Error("Invalid OAuth access token.", 190);

IResult Error(string message, int code) =>
    Results.Json(new { error = new { message, type = "OAuthException", code } }, statusCode: 400);

// Like the Graph API, answers only the fields asked for (id when none are).
JsonObject Pick(JsonObject source, string? fields) =>
    new((fields ?? "id").Split(',').Where(source.ContainsKey)
        .Select(f => KeyValuePair.Create(f, source[f]?.DeepClone())));
