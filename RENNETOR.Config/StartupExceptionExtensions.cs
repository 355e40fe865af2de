/*
 * Walks an exception and its InnerException chain, returning true when any level is an
 * OAuth2Exception with status 400 or 401.
 */
using System.Net;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Config;

internal static class StartupExceptionExtensions
{
  public static bool IsAuthFailure(this Exception exception)
  {
    for (var current = exception; current != null; current = current.InnerException)
    {
      if (current is OAuth2Exception { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized })
      {
        return true;
      }
    }

    return false;
  }
}
