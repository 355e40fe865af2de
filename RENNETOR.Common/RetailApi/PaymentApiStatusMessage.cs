/*
 * Wraps a payment API status for JSON under the "status" key; FromDeviceRequest copies the status
 * carried by a payment terminal device request.
 */
using System.Text.Json.Serialization;
using RENNETOR.Common.Devices;

namespace RENNETOR.Common.RetailApi
{
    public class PaymentApiStatusMessage
    {
        public PaymentApiStatusMessage(PaymentApiStatus status)
        {
            Status = status;
        }

        [JsonPropertyName("status")]
        public PaymentApiStatus Status { get; }

        public static PaymentApiStatusMessage FromDeviceRequest(PaymentTerminalDeviceRequest deviceRequest)
        {
            return new PaymentApiStatusMessage(deviceRequest.PaymentApiStatus);
        }
    }
}
