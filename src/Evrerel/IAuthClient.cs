/*
 * Contract for GET and POST calls that return either the raw body or a value deserialized into a
 * requested type. The Auth variants attach a bearer token. Each group has a short overload and a
 * full overload that also takes extra headers. The POST methods also accept optional data.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

#nullable enable
namespace Evrerel
{
  public interface IAuthClient
  {
    Task<string?> HttpGetAsync(string url);

    Task<T?> HttpGetAsync<T>(string url);

    Task<T?> HttpGetAsync<T>(string url, Dictionary<string, string>? headers);

    Task<string?> HttpAuthGetAsync(string url);

    Task<T?> HttpAuthGetAsync<T>(string url);

    Task<T?> HttpAuthGetAsync<T>(string url, Dictionary<string, string>? headers);

    Task<string?> HttpPostAsync(string url, object? data = null);

    Task<T?> HttpPostAsync<T>(string url, object? data = null);

    Task<T?> HttpPostAsync<T>(string url, object? data, Dictionary<string, string>? headers);

    Task<string?> HttpAuthPostAsync(string url, object? data = null);

    Task<T?> HttpAuthPostAsync<T>(string url, object? data = null);

    Task<T?> HttpAuthPostAsync<T>(string url, object? data, Dictionary<string, string>? headers);
  }
}
