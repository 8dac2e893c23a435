/*
 * Token read from the auth service reply, with its lifetime in seconds and the local time it
 * expires.
 */
using System;
using System.Runtime.CompilerServices;

#nullable enable
namespace Evrerel
{
  public class EvrerelToken
  {
    public string? AccessToken { get; set; }

    public DateTimeOffset ExpireTime { get; set; }

    public double ExprireIn { get; set; }

    public string? RefreshToken { get; set; }
  }
}
