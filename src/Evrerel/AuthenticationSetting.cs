/*
 * Options for the token request: the auth service address, the client id and secret, and an
 * optional scope that overrides the default.
 */
using System.Runtime.CompilerServices;

#nullable enable
namespace Evrerel
{
  public class AuthenticationSetting
  {
    public string AuthService { get; set; }

    public string ClientId { get; set; }

    public string UserId { get; set; }

    public string Password { get; set; }

    public string Scope { get; set; }
  }
}
