/*
 * Connects an ASP.NET Core app to one Instagram account through OAuth, keeps a long-lived access
 * token in a pluggable store, and reads the account's profile and recent posts. AddInstagram
 * registers the options, memory cache, scoped token manager and account client, and sets up an
 * OAuth handler whose ticket-creation event passes the OAuth access token to
 * InstagramTokenManager.SetupToken, which exchanges it for a long-lived token and saves it. The
 * optional middleware asks the manager on each request to refresh the stored token once it has
 * aged past RefreshInterval. InstagramAccountClient gets the token through the manager, calls the
 * Graph API and caches post lists in IMemoryCache. Tokens live either in a process-wide static
 * field or in a DbContext table mapped by ConfigureInstagram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using DalsaTra.Components;
using DalsaTra.Contracts;
using DalsaTra.Exceptions;
using DalsaTra.Middlewares;
using DalsaTra.Models;
using DalsaTra.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalsaTra
{
    /// <summary>
    /// Holds the scheme name that AddInstagram uses both to register the OAuth handler and as the
    /// claims issuer, so the two always match.
    /// </summary>
    public static class DalsaTraSettings
    {
        public static readonly string
            AuthenticationScheme = "Instagram";
    }
}

namespace DalsaTra.Options
{
    public class InstagramOptions
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// The setter clamps every assigned value to the range of one to thirty days. For example,
        /// 12 hours becomes one day and 45 days becomes 30 days. Values inside the range are kept
        /// unchanged.
        /// </summary>
        public TimeSpan RefreshInterval
        {
            get => _refreshInterval;
            set
            {
                if (value < TimeSpan.FromDays(1))
                {
                    value = TimeSpan.FromDays(1);
                }
                if (value > TimeSpan.FromDays(30))
                {
                    value = TimeSpan.FromDays(30);
                }

                _refreshInterval = value;
            }
        }
        /// <summary>
        /// Ten days unless configured. ShouldBeRefreshed subtracts this from the 60-day token
        /// lifetime to decide when a refresh is due.
        /// </summary>
        private TimeSpan _refreshInterval = TimeSpan.FromDays(10);

        public string CallbackPath { get; set; } = "/callback-instagram";

        /// <summary>
        /// Scopes added after the fixed instagram_business_basic scope. AddInstagram skips
        /// duplicates, so listing a scope twice, or listing the base scope, adds it only once.
        /// </summary>
        public List<string> ExtraScopes { get; set; } = new List<string>();

        public string ApiBaseUrl { get; set; } = "https://api.instagram.com";

        public string GraphBaseUrl { get; set; } = "https://graph.instagram.com";
    }
}

namespace DalsaTra.Models
{
    /// <summary>
    /// Maps the snake_case fields that GetLatestPostsAsync requests from the media endpoint onto
    /// one post per item of the response's data array.
    /// </summary>
    public class InstagramPost
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("caption")]
        public string Caption { get; set; }

        [JsonProperty("media_type")]
        public string MediaType { get; set; }

        [JsonProperty("media_url")]
        public string MediaUrl { get; set; }

        [JsonProperty("permalink")]
        public string Permalink { get; set; }
        
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; }
    }
}

namespace DalsaTra.Models
{
    /// <summary>
    /// The single stored credential. ExpirationTime is computed locally in UTC when the token is
    /// obtained, not read from the API response.
    /// </summary>
    public class InstagramToken
    {
        public string Token { get; set; }

        public DateTime ExpirationTime { get; set; }

        /// <summary>
        /// Returns a separate instance with the same two values, so a caller that changes the copy
        /// leaves the object held by the store untouched.
        /// </summary>
        public InstagramToken Clone()
        {
            return new InstagramToken
            {
                Token = Token,
                ExpirationTime = ExpirationTime
            };
        }
    }
}


namespace DalsaTra.Models
{
    /// <summary>
    /// Filled by hand from the profile JSON in GetUserDetails rather than by attribute-driven
    /// deserialization.
    /// </summary>
    public class InstagramUserProfile
    {
        public string Id { get; set; }

        public string Username { get; set; }

        public int MediaCount { get; set; }
    }
}

namespace DalsaTra.Middlewares
{
    /// <summary>
    /// Runs before the rest of the pipeline on every request, so an active site keeps its token
    /// refreshed without a background job.
    /// </summary>
    public class InstagramAutoRefreshTokenMiddleware
    {
        private RequestDelegate _next;

        public InstagramAutoRefreshTokenMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Resolved from the request's service provider because the manager is registered
                // as scoped and cannot be injected into the middleware's constructor.
                await context.RequestServices.GetRequiredService<InstagramTokenManager>()
                    .RefreshToken();
            }
            catch
            {
                // ignored, if the token can not be refreshed no worries just continue
            }

            // Reached whether or not the refresh succeeded, so token problems never block a
            // request.
            await _next.Invoke(context);
        }
    }
}

namespace DalsaTra.Extensions
{
    public static class ModelBuilderExtensions
    {
        public static void ConfigureInstagram(this ModelBuilder modelBuilder, string tableName = "InstagramTokens")
        {
            modelBuilder.Entity<InstagramToken>(e =>
            {
                // The token string itself is the primary key, which is why it must be present and
                // no longer than 500 characters.
                e.HasKey(t => t.Token);
                e.HasIndex(t => t.Token);

                e.Property(t => t.Token).IsRequired().HasMaxLength(500);
                e.Property(t => t.ExpirationTime).IsRequired();

                e.ToTable(tableName);
            });
        }
    }
}

namespace DalsaTra.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static AuthenticationBuilder AddInstagram(this IServiceCollection services, Action<InstagramOptions> configureOptions)
        {
            // The delegate runs once here on a local instance so the OAuth handler can read the
            // values while it is being set up. Configure registers the same delegate again, so it
            // runs a second time when IOptions<InstagramOptions> is first resolved.
            var options = new InstagramOptions();

            configureOptions(options);

            services.Configure(configureOptions);

            services.AddMemoryCache();

            // No IInstagramTokenStore is registered here, so the application must register one of
            // the stores before the manager can be resolved.
            services.AddScoped<InstagramTokenManager>();

            services.AddScoped<InstagramAccountClient>();

            return services.AddAuthentication()
                .AddOAuth(DalsaTraSettings.AuthenticationScheme, oauthOptions =>
                {
                    oauthOptions.ClientId = options.ClientId;
                    oauthOptions.ClientSecret = options.ClientSecret;
                    oauthOptions.CallbackPath = options.CallbackPath;
                    oauthOptions.AuthorizationEndpoint = $"{options.ApiBaseUrl}/oauth/authorize";
                    oauthOptions.TokenEndpoint = $"{options.ApiBaseUrl}/oauth/access_token";

                    oauthOptions.ClaimsIssuer = DalsaTraSettings.AuthenticationScheme;

                    // User details endpoint
                    oauthOptions.UserInformationEndpoint = $"{options.GraphBaseUrl}/v21.0/me";

                    oauthOptions.Scope.Add("instagram_business_basic");

                    // Add extra instagram scopes
                    foreach (var extraScope in options.ExtraScopes)
                    {
                        if (!oauthOptions.Scope.Contains(extraScope))
                        {
                            oauthOptions.Scope.Add(extraScope);
                        }
                    }

                    // Keeps the OAuth tokens in the authentication properties in addition to the
                    // long-lived token stored by the manager.
                    oauthOptions.SaveTokens = true;

                    // Define the events which will handle the OAuth callback
                    oauthOptions.Events = new OAuthEvents
                    {
                        OnCreatingTicket = async context =>
                        {
                            // Exchange the token for a long-lived one and store it
                            await context.HttpContext.RequestServices.GetRequiredService<InstagramTokenManager>()
                                .SetupToken(context.AccessToken);
                        }
                    };
                });
        }

        /// <summary>
        /// Must be called after AddInstagram, because the middleware resolves InstagramTokenManager
        /// from the request services.
        /// </summary>
        public static IApplicationBuilder UseInstagramAutoRefreshToken(this IApplicationBuilder app)
        {
            return app.UseMiddleware<InstagramAutoRefreshTokenMiddleware>();
        }
    }
}

namespace DalsaTra.Exceptions
{
    /// <summary>
    /// Thrown when no usable token exists or an HTTP call fails. InstagramTokenManager.GetToken
    /// catches it together with HttpRequestException and returns null instead.
    /// </summary>
    public class InstagramConnectException : Exception
    {
        public InstagramConnectException()
        {
        }

        public InstagramConnectException(string message)
            : base(message)
        {
        }

        public InstagramConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace DalsaTra.Components
{
    public class InstagramAccountClient
    {
        private InstagramTokenManager _tokenManager;

        private IMemoryCache _cache;

        private readonly InstagramOptions _instagramOptions;

        public InstagramAccountClient(
            InstagramTokenManager tokenManager,
            IMemoryCache cache,
            IOptions<InstagramOptions> instagramOptions)
        {
            _tokenManager = tokenManager;
            _cache = cache;
            _instagramOptions = instagramOptions.Value;
        }

        /// <summary>
        /// Results are cached per count, so asking for 5 and for 10 posts makes two separate API
        /// calls and two cache entries. Each entry expires after cacheDuration, 60 minutes when
        /// none is given, no matter how often it is read.
        /// </summary>
        public async Task<List<InstagramPost>> GetLatestPostsAsync(int count, TimeSpan? cacheDuration = null)
        {
            cacheDuration ??= TimeSpan.FromMinutes(60); // Default cache duration

            var cacheKey = $"InstagramPosts_{count}";

            // Try to get the posts from the cache
            if (_cache.TryGetValue(cacheKey, out List<InstagramPost>? cachedPosts))
            {
                // A null can sit in the cache when the API answered with an error, so it is turned
                // into an empty list here.
                return cachedPosts ?? new List<InstagramPost>();
            }

            // Not found in cache, fetch from Instagram API
            var token = await _tokenManager.GetToken();

            // GetToken returns null both when no token is stored and when the refresh step failed.
            if (token == null)
            {
                throw new InstagramConnectException("No instagram token found.");
            }

            // The limit parameter receives count unchanged, and the token travels in the query
            // string.
            var url = $"{_instagramOptions.GraphBaseUrl}/me/media?fields=id,caption,media_type,media_url,permalink,timestamp&access_token={token.Token}&limit={count}";

            using var httpClient = new HttpClient();
            try
            {
                var response = await httpClient.GetStringAsync(url);

                // Set cache options
                var cacheOptions = new MemoryCacheEntryOptions()
                    .SetAbsoluteExpiration(cacheDuration.Value);

                // Parsing runs before the cache write, so a null result from an error response is
                // cached too and served as an empty list until the entry expires.
                var posts = ParsePostsResponse(response);

                // Store the posts in the cache
                _cache.Set(cacheKey, posts, cacheOptions);

                return posts ?? new List<InstagramPost>();
            }
            catch (HttpRequestException e)
            {
                // Only HTTP failures are wrapped here. Exceptions raised while parsing the JSON
                // reach the caller unchanged.
                throw new InstagramConnectException("Failed to fetch posts: " + e.Message, e);
            }
        }

        public async Task<InstagramUserProfile> GetUserDetails()
        {
            var token = await _tokenManager.GetToken();

            if (token == null)
            {
                throw new InstagramConnectException("No instagram token found.");
            }

            var url = $"{_instagramOptions.GraphBaseUrl}/me?fields=id,username,media_count&access_token={token.Token}";

            try
            {
                using var httpClient = new HttpClient();
                var response = await httpClient.GetStringAsync(url);

                var json = JObject.Parse(response);

                // Missing fields leave Id and Username null and make MediaCount 0.
                return new InstagramUserProfile
                {
                    Id = json["id"]?.ToString(),
                    Username = json["username"]?.ToString(),
                    MediaCount = json["media_count"]?.ToObject<int>() ?? 0
                };
            }
            catch (HttpRequestException e)
            {
                throw new InstagramConnectException("Failed to fetch user details: " + e.Message, e);
            }
        }

        private List<InstagramPost>? ParsePostsResponse(string response)
        {
            var json = JObject.Parse(response);

            // Returns null instead of throwing when the API reports an error object or sends no
            // data array.
            if (json["error"] != null || json["data"] == null)
            {
                return null;
            }

            return json["data"]
                .Select(item => item.ToObject<InstagramPost>())
                .ToList();
        }
    }
}

namespace DalsaTra.Components
{
    /// <summary>
    /// Stores tokens in the table mapped by ConfigureInstagram, so that mapping must be applied to
    /// TDbContext.
    /// </summary>
    public class InstagramDbContextTokenStore<TDbContext> : IInstagramTokenStore where TDbContext : DbContext
    {
        private TDbContext _dbContext;

        public InstagramDbContextTokenStore(TDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Picks the token that expires latest among those not yet expired. If every stored token
        /// has expired, it returns null, which InstagramTokenManager treats as expired.
        /// </summary>
        public Task<InstagramToken?> GetToken()
        {
            return _dbContext.Set<InstagramToken>()
                .OrderByDescending(t => t.ExpirationTime)
                .FirstOrDefaultAsync(t => t.ExpirationTime > DateTime.UtcNow);
        }

        public async Task SaveToken(InstagramToken token)
        {
            // Queues every existing row for deletion before adding the new token. Both changes are
            // saved together, so the table holds only the new token afterwards.
            _dbContext.Set<InstagramToken>().RemoveRange(_dbContext.Set<InstagramToken>());

            _dbContext.Set<InstagramToken>().Add(token);

            await _dbContext.SaveChangesAsync();
        }

        public async Task DeleteToken()
        {
            _dbContext.Set<InstagramToken>().RemoveRange(_dbContext.Set<InstagramToken>());

            await _dbContext.SaveChangesAsync();
        }
    }
}

namespace DalsaTra.Components
{
    public class InstagramInMemoryTokenStore : IInstagramTokenStore
    {
        /// <summary>
        /// Static, so every instance of the store in the process shares one token, even though a
        /// new store can be created for each scope, and the token is lost when the process
        /// restarts.
        /// </summary>
        private static InstagramToken _token;

        public Task<InstagramToken?> GetToken()
        {
            // Returns the held token even when it has expired. The manager decides expiry itself.
            return Task.FromResult(_token);
        }

        public Task SaveToken(InstagramToken token)
        {
            _token = token;

            return Task.CompletedTask;
        }

        public Task DeleteToken()
        {
            _token = null;
            return Task.CompletedTask;
        }
    }
}

namespace DalsaTra.Components
{
    public class InstagramTokenManager
    {
        private IInstagramTokenStore _tokenStore;

        /// <summary>
        /// Fixed at 60 days. Every token obtained by exchange or refresh is given this lifetime
        /// from the moment it is received.
        /// </summary>
        private readonly TimeSpan _tokenExpiration;

        private readonly HttpClient _httpClient;

        private readonly InstagramOptions _instagramOptions;

        public InstagramTokenManager(
            IInstagramTokenStore store,
            IOptions<InstagramOptions> instagramOptions)
        {
            _tokenStore = store;
            _tokenExpiration = TimeSpan.FromDays(60);
            // One HttpClient per manager, which means one per DI scope because the manager is
            // scoped.
            _httpClient = new HttpClient();
            _instagramOptions = instagramOptions.Value;
        }

        /// <summary>
        /// Trades the short-lived OAuth token for a long-lived one, authenticating with the client
        /// secret in the query string. A response without access_token yields a token whose Token
        /// is null.
        /// </summary>
        private async Task<InstagramToken?> ExchangeShortLivedTokenForLongLivedToken(string shortLivedToken)
        {
            var url =
                $"{_instagramOptions.GraphBaseUrl}/access_token?grant_type=ig_exchange_token&client_secret={_instagramOptions.ClientSecret}&access_token={shortLivedToken}";

            var response = await _httpClient.GetStringAsync(url);

            var json = JObject.Parse(response);

            return new InstagramToken
            {
                Token = json["access_token"]?.ToString(),
                ExpirationTime = DateTime.UtcNow + _tokenExpiration
            };
        }

        /// <summary>
        /// Asks the Graph API for a new long-lived token in exchange for the current one. Only a
        /// token that has not expired can be refreshed this way, which is why RefreshToken checks
        /// expiry first.
        /// </summary>
        private async Task<InstagramToken?> RefreshLongLivedToken(string longLivedToken)
        {
            var url =
                $"{_instagramOptions.GraphBaseUrl}/refresh_access_token?grant_type=ig_refresh_token&access_token={longLivedToken}";

            var response = await _httpClient.GetStringAsync(url);

            var json = JObject.Parse(response);

            return new InstagramToken
            {
                Token = json["access_token"]?.ToString(),
                ExpirationTime = DateTime.UtcNow + _tokenExpiration
            };
        }

        private bool IsExpired(InstagramToken token)
        {
            // A missing token counts as expired, so callers do not need a separate null check.
            return token == null || token.ExpirationTime < DateTime.UtcNow;
        }

        // This method is used to know if the token should be refreshed or not
        // The token lasts 60 days but is refreshed once it's older than the refresh interval (10 days by default)
        private bool ShouldBeRefreshed(InstagramToken token)
        {
            // Example with the default interval: a token saved on day 0 expires on day 60, so the
            // threshold is now + 50 days. On day 9 that is day 59, which is earlier than day 60,
            // so no refresh. On day 11 it is day 61, which is later than day 60, so a refresh
            // happens.
            return token.ExpirationTime < DateTime.UtcNow + (_tokenExpiration - _instagramOptions.RefreshInterval);
        }

        public async Task<InstagramToken?> GetToken()
        {
            try
            {
                // Refreshing first means a stale token is renewed before use. If the stored token
                // is missing or expired, the thrown InstagramConnectException becomes a null
                // result.
                await RefreshToken();
            }
            catch (Exception e) when (e is InstagramConnectException or HttpRequestException)
            {
                return null;
            }

            // RefreshToken may have replaced the token, so the store is read again. Clone keeps
            // callers from changing the instance the in-memory store holds.
            return (await _tokenStore.GetToken()).Clone();
        }

        /// <summary>
        /// Called from OnCreatingTicket during the OAuth callback. Saving replaces any earlier
        /// token, so a new login always takes over.
        /// </summary>
        public async Task SetupToken(string shortLivedToken)
        {
            var longLivedToken = await ExchangeShortLivedTokenForLongLivedToken(shortLivedToken);

            await _tokenStore.SaveToken(longLivedToken);
        }

        /// <summary>
        /// Throws InstagramConnectException when no valid token exists. With force set, the expiry
        /// check still applies, but the age test is skipped.
        /// </summary>
        public async Task RefreshToken(bool force = false)
        {
            var token = await _tokenStore.GetToken();

            if (IsExpired(token))
            {
                throw new InstagramConnectException("The token can not be refreshed because it is expired.");
            }

            if (force || ShouldBeRefreshed(token))
            {
                var newLongLivedToken = await RefreshLongLivedToken(token.Token);

                await _tokenStore.SaveToken(newLongLivedToken);
            }
        }

        /// <summary>
        /// Public check that reads the store without contacting the API or refreshing anything.
        /// </summary>
        public async Task<bool> IsExpired()
        {
            var token = await _tokenStore.GetToken();

            return IsExpired(token);
        }

        public async Task DeleteToken()
        {
            await _tokenStore.DeleteToken();
        }
    }
}

namespace DalsaTra.Contracts
{
    /// <summary>
    /// Contract for the two stores. GetToken may return null, and SaveToken replaces whatever token
    /// was held before.
    /// </summary>
    public interface IInstagramTokenStore
    {
        Task<InstagramToken?> GetToken();

        Task SaveToken(InstagramToken token);

        Task DeleteToken();
    }
}
