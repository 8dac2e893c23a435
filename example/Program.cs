/*
 * Builds an IAuthClient from a service collection that has a memory cache and settings taken from
 * the command-line arguments. It then prints the answers of two token-protected calls and two
 * plain calls to the API at the given base URL.
 */
using Evrerel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

#nullable enable
namespace Example
{
  /// <summary>
  /// Does a caller's part. Arguments: token endpoint URL, client id, secret, scope, API base URL.
  /// </summary>
  public static class Program
  {
    public static async Task Main(string[] args)
    {
      IAuthClient client = new ServiceCollection()
        .AddMemoryCache()
        .Configure<AuthenticationSetting>(setting =>
        {
          // If there are fewer than five arguments, an index here or at args[4] throws
          // IndexOutOfRangeException.
          setting.AuthService = args[0];
          setting.ClientId = args[1];
          setting.Password = args[2];
          setting.Scope = args[3];
        })
        .AddAuthHttpClient()
        .BuildServiceProvider()
        .GetRequiredService<IAuthClient>();
      string baseUrl = args[4];
      Console.WriteLine(await client.HttpAuthGetAsync(baseUrl + "/api/orders"));
      Console.WriteLine(await client.HttpAuthPostAsync(baseUrl + "/api/orders", new { Item = "book", Quantity = 2 }));
      Console.WriteLine(await client.HttpGetAsync(baseUrl + "/public/status"));
      Console.WriteLine(await client.HttpPostAsync(baseUrl + "/public/status", new { Ping = "hello" }));
    }
  }
}
