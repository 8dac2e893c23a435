/*
 * Sends GET and POST requests with JSON handling, and can add a bearer token obtained through an
 * OAuth client-credentials exchange. The token comes from the configured auth service. It is
 * stored in the injected memory cache under a key built from the service address and the
 * configured scope, so later calls reuse it until shortly before it expires. Each short overload
 * forwards to one of four full methods. Each full method creates its own HttpClient, sets headers,
 * sends the request and throws on a non-success status. It then returns the body as the raw string
 * or deserialized into the requested type.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

#nullable enable
namespace Evrerel
{
  public class AuthClient : IAuthClient, IDisposable
  {
    /// <summary>
    /// Holds the auth service address, client credentials and scope, read from the options once
    /// when the client is constructed.
    /// </summary>
    private AuthenticationSetting _authSetting;
    /// <summary>
    /// Shared cache for the token; instances using the same cache and the same settings get the
    /// same cached token.
    /// </summary>
    private readonly IMemoryCache _cache;

    public AuthClient(IOptions<AuthenticationSetting> setting, IMemoryCache cache)
    {
      this._authSetting = setting.Value;
      this._cache = cache;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Returns the cached token or, on a miss, requests a new one; a non-blank configured Scope
    /// replaces the scope argument in the request. Throws when the server returns an error status
    /// or an empty access token.
    /// </summary>
    private async Task<EvrerelToken?> GetTokenAsync(string scope = "workflow")
    {
      if (!string.IsNullOrEmpty(scope))
        scope = "workflow";
      // The key depends only on settings, not on the scope argument: for AuthService X and Scope
      // api the key is "X_api".
      string key = $"{this._authSetting.AuthService}_{this._authSetting.Scope}";
      scope = string.IsNullOrWhiteSpace(this._authSetting.Scope) ? scope : this._authSetting.Scope;
      // The factory below runs only when no unexpired entry exists for the key; the token it
      // returns is cached with the expiration set on the entry.
      return await this._cache.GetOrCreateAsync<EvrerelToken>(key, async entry =>
      {
        List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>>()
        {
          new KeyValuePair<string, string>("grant_type", "client_credentials"),
          new KeyValuePair<string, string>("scope", scope),
          new KeyValuePair<string, string>("client_id", this._authSetting.ClientId),
          new KeyValuePair<string, string>("client_secret", this._authSetting.Password)
        };
        // The credentials go in a form-encoded body, the format the client-credentials grant uses.
        FormUrlEncodedContent content = new FormUrlEncodedContent(postData);
        using (HttpClient client = new HttpClient())
        {
          HttpResponseMessage response = await client.PostAsync(this._authSetting.AuthService, content);
          if (response.IsSuccessStatusCode)
          {
            string resultJson = await response.Content.ReadAsStringAsync();
            // Malformed JSON throws here; a missing access_token or expires_in also fails in the
            // next lines, while a missing refresh_token just leaves RefreshToken null.
            JsonObject jsonObject = JsonNode.Parse(resultJson).AsObject();
            EvrerelToken ot = new EvrerelToken();
            ot.AccessToken = jsonObject["access_token"].ToString();
            ot.RefreshToken = jsonObject["refresh_token"]?.ToString();
            ot.ExprireIn = (double) jsonObject["expires_in"];
            // A present but empty access_token is reported using the server's error field when the
            // reply has one, otherwise with a fixed message.
            if (string.IsNullOrEmpty(ot.AccessToken))
            {
              string error = jsonObject.ContainsKey("error") ? jsonObject["error"].ToString() : "AccessToken is empty.";
              throw new Exception(error);
            }
            // Local end time: expires_in 3600 gives now plus one hour.
            ot.ExpireTime = DateTime.Now.AddSeconds(ot.ExprireIn);
            // The entry lapses 30 s early, so a token about to expire is not handed out: 3600
            // gives 3570 s in the cache. expires_in must be above 30, because the cache rejects a
            // non-positive relative expiration.
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(ot.ExprireIn - 30.0);
            return ot;
          }
          // The message carries the status code and the response body.
          throw new Exception(string.Format("获取Token出错，错误：{0}-{1}", response.StatusCode, await response.Content.ReadAsStringAsync()));
        }
      });
    }

    public Task<T?> HttpAuthGetAsync<T>(string url)
    {
      return this.HttpAuthGetAsync<T>(url, null);
    }

    /// <summary>
    /// The string form returns the body unchanged, without deserializing.
    /// </summary>
    public Task<string?> HttpAuthGetAsync(string url)
    {
      return this.HttpAuthGetAsync<string>(url, null);
    }

    /// <summary>
    /// Fetches the token first, then sends the bearer token, a JSON Accept header and any caller
    /// headers with the GET.
    /// </summary>
    public async Task<T?> HttpAuthGetAsync<T>(string url, Dictionary<string, string>? headers)
    {
      using (HttpClient _client = new HttpClient())
      {
        string? accessToken = (await this.GetTokenAsync())?.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
          throw new Exception("Token is null");
        _client.DefaultRequestHeaders.Clear();
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (headers != null)
        {
          foreach (KeyValuePair<string, string> header in headers)
            _client.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
        HttpResponseMessage response = await _client.GetAsync(url);
        // A non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        string r = await response.Content.ReadAsStringAsync();
        if (r == null)
          return default (T);
        // When T is string, the raw body is returned; otherwise the body is JSON-deserialized, so
        // an empty or non-JSON body throws JsonException.
        return typeof (T) == typeof (string) ? (T) Convert.ChangeType(r, typeof (T)) : JsonSerializer.Deserialize<T>(r);
      }
    }

    public Task<T?> HttpAuthPostAsync<T>(string url, object? data = null)
    {
      return this.HttpAuthPostAsync<T>(url, data, null);
    }

    public Task<string?> HttpAuthPostAsync(string url, object? data = null)
    {
      return this.HttpAuthPostAsync<string>(url, data, null);
    }

    /// <summary>
    /// Follows the same steps as the authorized GET, but posts data serialized as UTF-8 JSON.
    /// </summary>
    public async Task<T?> HttpAuthPostAsync<T>(
      string url,
      object? data,
      Dictionary<string, string>? headers)
    {
      using (HttpClient _client = new HttpClient())
      {
        string? accessToken = (await this.GetTokenAsync())?.AccessToken;
        if (string.IsNullOrEmpty(accessToken))
          throw new Exception("Token is null");
        _client.DefaultRequestHeaders.Clear();
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (headers != null)
        {
          foreach (KeyValuePair<string, string> header in headers)
            _client.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
        // A null data still sends a body: the empty object {}.
        StringContent content = data == null ? new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json") : new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _client.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
        string r = await response.Content.ReadAsStringAsync();
        if (r == null)
          return default (T);
        return typeof (T) == typeof (string) ? (T) Convert.ChangeType(r, typeof (T)) : JsonSerializer.Deserialize<T>(r);
      }
    }

    public Task<T?> HttpGetAsync<T>(string url)
    {
      return this.HttpGetAsync<T>(url, null);
    }

    public Task<string?> HttpGetAsync(string url)
    {
      return this.HttpGetAsync<string>(url, null);
    }

    /// <summary>
    /// Unauthenticated GET: no token and no default Accept header, only the caller's headers.
    /// </summary>
    public async Task<T?> HttpGetAsync<T>(string url, Dictionary<string, string>? headers)
    {
      using (HttpClient _client = new HttpClient())
      {
        if (headers != null)
        {
          foreach (KeyValuePair<string, string> header in headers)
            _client.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
        HttpResponseMessage response = await _client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        string r = await response.Content.ReadAsStringAsync();
        if (r == null)
          return default (T);
        return typeof (T) == typeof (string) ? (T) Convert.ChangeType(r, typeof (T)) : JsonSerializer.Deserialize<T>(r);
      }
    }

    public Task<string?> HttpPostAsync(string url, object? data = null)
    {
      return this.HttpPostAsync<string>(url, data);
    }

    public Task<T?> HttpPostAsync<T>(string url, object? data = null)
    {
      return this.HttpPostAsync<T>(url, data, null);
    }

    /// <summary>
    /// Unauthenticated POST: a JSON Accept header plus the caller's headers, with the body built as
    /// in the authorized POST.
    /// </summary>
    public async Task<T?> HttpPostAsync<T>(
      string url,
      object? data,
      Dictionary<string, string>? headers)
    {
      using (HttpClient _client = new HttpClient())
      {
        _client.DefaultRequestHeaders.Clear();
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (headers != null)
        {
          foreach (KeyValuePair<string, string> header in headers)
            _client.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
        StringContent content = data == null ? new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json") : new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        HttpResponseMessage response = await _client.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
        string r = await response.Content.ReadAsStringAsync();
        if (r == null)
          return default (T);
        return typeof (T) == typeof (string) ? (T) Convert.ChangeType(r, typeof (T)) : JsonSerializer.Deserialize<T>(r);
      }
    }
  }
}
