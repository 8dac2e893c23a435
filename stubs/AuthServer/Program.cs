// Stand-in for the outside servers that the Security library talks to: the OAuth2 token service
// (client credentials) and the API that it protects. Only for trying and testing the library on
// this machine; it is not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace AuthServer
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      Program.Build(args).Run();
    }

    /// <summary>
    /// Builds the app from the command line: ClientId, ClientSecret and ExpiresIn (seconds,
    /// default 3600) are read from the configuration, and --urls sets the address.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
      WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
      if (builder.Configuration["urls"] == null)
        builder.WebHost.UseUrls("http://127.0.0.1:5080");
      WebApplication app = builder.Build();
      string? clientId = app.Configuration["ClientId"];
      string? clientSecret = app.Configuration["ClientSecret"];
      int expiresIn = app.Configuration.GetValue<int>("ExpiresIn", 3600);
      // Issued tokens and the scope that each was issued for.
      ConcurrentDictionary<string, string> scopes = new ConcurrentDictionary<string, string>();

      app.MapPost("/connect/token", async (HttpRequest request) =>
      {
        IFormCollection form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        if ((string?) form["grant_type"] != "client_credentials" || clientId == null || (string?) form["client_id"] != clientId || clientSecret == null || (string?) form["client_secret"] != clientSecret)
          return Results.Json(new { error = "invalid_client" }, statusCode: 401);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        string scope = form["scope"].ToString();
        scopes[token] = scope;
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = expiresIn, scope = scope });
      });

      app.Map("/api/{**path}", async (HttpRequest request) =>
      {
        string authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ") || !scopes.TryGetValue(authorization.Substring(7), out string? scope))
          return Results.Unauthorized();
        return await Program.Echo(request, scope);
      });

      app.Map("/public/{**path}", (HttpRequest request) => Program.Echo(request, null));
      return app;
    }

    /// <summary>
    /// Answers with what arrived: method, path, the token's scope, the headers and the body text.
    /// </summary>
    private static async Task<IResult> Echo(HttpRequest request, string? scope)
    {
      string body = await new StreamReader(request.Body).ReadToEndAsync();
      Dictionary<string, string> headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString());
      return Results.Json(new { method = request.Method, path = request.Path.Value, scope = scope, headers = headers, body = body });
    }
  }
}
