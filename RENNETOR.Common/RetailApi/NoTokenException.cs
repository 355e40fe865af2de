/*
 * RetailApiClient throws this when a call or refresh needs a token but ApiToken is null.
 */
namespace RENNETOR.Common.RetailApi
{
    public class NoTokenException : ApiException
    {
        public NoTokenException()
            : base("Cannot perform API call without a token.")
        {

        }
    }
}
