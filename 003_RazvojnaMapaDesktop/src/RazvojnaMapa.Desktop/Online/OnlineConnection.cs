/*
 * Names seven online connection states, with Off as the default value zero.
 */
namespace RazvojnaMapa.Desktop.Online;

public enum OnlineConnection { Off, Connecting, Connected, Unavailable, Expired, Suspending, IdentityError }
