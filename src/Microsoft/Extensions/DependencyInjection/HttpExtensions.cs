/*
 * Registers AuthClient as a singleton IAuthClient; resolving it also requires IMemoryCache and
 * AuthenticationSetting options to be registered.
 */
using System.Runtime.CompilerServices;
using Evrerel;

#nullable enable
namespace Microsoft.Extensions.DependencyInjection
{
  public static class HttpExtensions
  {
    public static IServiceCollection AddAuthHttpClient(this IServiceCollection services)
    {
      return services.AddSingleton<IAuthClient, AuthClient>();
    }
  }
}
