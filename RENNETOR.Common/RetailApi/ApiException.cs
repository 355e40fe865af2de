/*
 * Base exception for retail API errors, with an optional wrapped cause.
 */
namespace RENNETOR.Common.RetailApi
{
    public class ApiException : ApplicationException
    {
        public ApiException(string message)
            : base(message)
        {
        }

        public ApiException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
