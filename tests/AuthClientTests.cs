using Evrerel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Evrerel.Tests
{
  /// <summary>
  /// The stand-in's answer to an /api or /public request.
  /// </summary>
  public record Echo(string method, string path, string? scope, Dictionary<string, string> headers, string body);

  /// <summary>
  /// Each test starts the stand-in in-process and gets its client as a caller does.
  /// </summary>
  public class AuthClientTests : IAsyncLifetime
  {
    private WebApplication _server = null!;
    private string _base = null!;
    // Paths of the requests that reached the stand-in.
    private readonly ConcurrentQueue<string> _paths = new ConcurrentQueue<string>();

    public Task InitializeAsync()
    {
      return this.StartAsync("3600");
    }

    public async Task DisposeAsync()
    {
      await this._server.DisposeAsync();
    }

    private async Task StartAsync(string expiresIn)
    {
      // Disposes the server started by InitializeAsync when a test restarts with another token
      // lifetime; _paths keeps its earlier entries.
      if (this._server != null)
        await this._server.DisposeAsync();
      // Port 0 lets the OS pick a free port, and the real address is known only after StartAsync.
      // The other switches become the configuration keys that Build reads.
      this._server = AuthServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--ClientId", "demo", "--ClientSecret", "secret", "--ExpiresIn", expiresIn, "--Logging:LogLevel:Default", "Warning" });
      // Added before StartAsync, so it runs ahead of the mapped endpoints and also records the
      // token request.
      this._server.Use(async (HttpContext context, Func<Task> next) =>
      {
        this._paths.Enqueue(context.Request.Path.Value!);
        await next();
      });
      await this._server.StartAsync();
      this._base = this._server.Urls.First();
    }

    /// <summary>
    /// Each call builds a new service provider, so clients share no registered singletons.
    /// </summary>
    private IAuthClient Client(string secret = "secret", string scope = "orders")
    {
      return new ServiceCollection()
        .AddMemoryCache()
        .Configure<AuthenticationSetting>(setting =>
        {
          setting.AuthService = this._base + "/connect/token";
          setting.ClientId = "demo";
          setting.Password = secret;
          setting.Scope = scope;
        })
        .AddAuthHttpClient()
        .BuildServiceProvider()
        .GetRequiredService<IAuthClient>();
    }

    private static Echo Parse(string? json)
    {
      return JsonSerializer.Deserialize<Echo>(json!)!;
    }

    [Fact]
    public async Task AuthGet_SendsTokenWithConfiguredScopeAndAcceptJson()
    {
      Echo echo = AuthClientTests.Parse(await this.Client().HttpAuthGetAsync(this._base + "/api/orders"));
      Assert.Equal("GET", echo.method);
      Assert.Equal("/api/orders", echo.path);
      Assert.Equal("orders", echo.scope);
      Assert.Equal("application/json", echo.headers["Accept"]);
    }

    [Fact]
    public async Task AuthPost_SendsPayloadAsJsonAndDeserializesAnswer()
    {
      Echo? echo = await this.Client().HttpAuthPostAsync<Echo>(this._base + "/api/orders", new { Item = "book", Quantity = 2 });
      Assert.Equal("POST", echo!.method);
      Assert.Equal("orders", echo.scope);
      Assert.Equal("{\"Item\":\"book\",\"Quantity\":2}", echo.body);
      // StartsWith allows a charset parameter after the media type.
      Assert.StartsWith("application/json", echo.headers["Content-Type"]);
    }

    [Fact]
    public async Task Get_SendsCallerHeaderAndNoToken()
    {
      Dictionary<string, string> headers = new Dictionary<string, string>() { { "X-Caller", "tests" } };
      Echo? echo = await this.Client().HttpGetAsync<Echo>(this._base + "/public/status", headers);
      Assert.Equal("tests", echo!.headers["X-Caller"]);
      Assert.False(echo.headers.ContainsKey("Authorization"));
    }

    [Fact]
    public async Task Post_SendsPayloadAsJsonAndNoToken()
    {
      Echo echo = AuthClientTests.Parse(await this.Client().HttpPostAsync(this._base + "/public/status", new { Ping = "hello" }));
      Assert.Equal("POST", echo.method);
      Assert.Equal("{\"Ping\":\"hello\"}", echo.body);
      Assert.False(echo.headers.ContainsKey("Authorization"));
    }

    [Fact]
    public async Task Token_IsCachedAcrossCalls()
    {
      IAuthClient client = this.Client();
      Echo first = AuthClientTests.Parse(await client.HttpAuthGetAsync(this._base + "/api/a"));
      Echo second = AuthClientTests.Parse(await client.HttpAuthPostAsync(this._base + "/api/b"));
      Assert.Equal(first.headers["Authorization"], second.headers["Authorization"]);
      // Exactly one recorded token request means one token fetch served both calls.
      Assert.Single(this._paths, "/connect/token");
    }

    [Fact]
    public async Task BlankScope_SendsWorkflow()
    {
      Echo echo = AuthClientTests.Parse(await this.Client(scope: " ").HttpAuthGetAsync(this._base + "/api/orders"));
      Assert.Equal("workflow", echo.scope);
    }

    [Fact]
    public async Task WrongSecret_ThrowsWithStatusAndBody_AndSendsNoApiRequest()
    {
      Exception e = await Assert.ThrowsAsync<Exception>(() => this.Client("wrong").HttpAuthGetAsync(this._base + "/api/orders"));
      Assert.Contains("Unauthorized-{\"error\":\"invalid_client\"}", e.Message);
      Assert.Equal(new[] { "/connect/token" }, this._paths);
    }

    [Fact]
    public async Task CacheEntry_ExpiresThirtySecondsBeforeToken()
    {
      // With a 31-second token, the second call gets a new token after 1.5 s only if the cache
      // keeps the token for less than that, e.g. 31 − 30 = 1 s.
      await this.StartAsync("31");
      IAuthClient client = this.Client();
      Echo first = AuthClientTests.Parse(await client.HttpAuthGetAsync(this._base + "/api/orders"));
      await Task.Delay(1500);
      Echo second = AuthClientTests.Parse(await client.HttpAuthGetAsync(this._base + "/api/orders"));
      Assert.NotEqual(first.headers["Authorization"], second.headers["Authorization"]);
    }

    [Fact]
    public async Task NullPayload_IsPostedAsEmptyObject()
    {
      Echo echo = AuthClientTests.Parse(await this.Client().HttpAuthPostAsync(this._base + "/api/orders"));
      // No payload is passed here, yet the body must still be an empty JSON object.
      Assert.Equal("{}", echo.body);
    }

    [Fact]
    public async Task NonSuccessAnswer_ThrowsHttpRequestException()
    {
      await Assert.ThrowsAsync<HttpRequestException>(() => this.Client().HttpGetAsync(this._base + "/api/orders"));
    }
  }
}
