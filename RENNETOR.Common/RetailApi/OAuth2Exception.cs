/*
 * Describes a failed OAuth2 token request and keeps its HTTP status, its reason phrase and, when
 * the body could be parsed, the error payload.
 */
using System.Net;

namespace RENNETOR.Common.RetailApi
{
    public class OAuth2Exception : ApiException
    {
        public HttpStatusCode StatusCode { get; }
        public string? ReasonPhrase { get; }
        public OAuth2ErrorResponse? ErrorResponse { get; }

        /// <summary>
        /// The status is printed as a number; for 400 Bad Request with error invalid_grant the
        /// message reads "OAuth2 request failed: 400 Bad Request: invalid_grant (description)".
        /// </summary>
        public OAuth2Exception(HttpStatusCode statusCode, string? reasonPhrase, OAuth2ErrorResponse? errorResponse = null)
            : base(errorResponse == null
                ? $"OAuth2 request failed: {(int)statusCode} {reasonPhrase}"
                : $"OAuth2 request failed: {(int)statusCode} {reasonPhrase}: {errorResponse.ErrorCode} ({errorResponse.ErrorDescription})")
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ErrorResponse = errorResponse;
        }
    }
}
