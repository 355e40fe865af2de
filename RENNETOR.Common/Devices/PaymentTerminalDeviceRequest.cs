/*
 * Reads a payment terminal request's amount and callback URL from the message's extension payload
 * when the request is built. A missing or mistyped field, or a non-terminal device, throws in the
 * constructor, so no request object is created. The payment API status starts at InProgress.
 */
using System;
using System.Globalization;
using System.Text.Json;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

public class PaymentTerminalDeviceRequest : DeviceRequest
{
	public readonly decimal Amount;
	public readonly string CallbackUrl;

	public PaymentTerminalDeviceRequest(IDeviceManager deviceManager, IDevice device, string requestId, DeviceRequestMessage message) : base(deviceManager,
		device, requestId, message)
	{
		// The check is on the device's DeviceType value, not on whether it implements
		// IPaymentTerminalDevice.
		if (device.DeviceType != DeviceType.PaymentTerminal)
		{
			throw new ArgumentException("Cannot create a PaymentTerminalDeviceRequest for a Device of a non-payment terminal DeviceType", nameof(device));
		}

		if (!message.Payload.TryGetValue("amount", out var amountJson))
		{
			throw new ArgumentException("Payment terminal device request has no field specifying the amount", nameof(message));
		}

		// The amount may be a JSON string or a number. A string such as "12.50" is parsed with the
		// invariant culture, so the dot is the decimal separator whatever the machine's locale is,
		// giving 12.50. A number is read directly. A malformed or out-of-range value throws from
		// the parse call rather than ArgumentException.
		Amount = amountJson.ValueKind switch
		{
			JsonValueKind.String => decimal.Parse(amountJson.GetString()!, CultureInfo.InvariantCulture),
			JsonValueKind.Number => amountJson.GetDecimal(),
			_ => throw new ArgumentException("Payment terminal device request 'amount' field must be a string or number", nameof(message))
		};

		if (!message.Payload.TryGetValue("callbackUrl", out var callbackUrlJson))
		{
			throw new ArgumentException("Payment terminal device request has no field specifying the callback URL", nameof(message));
		}

		if (callbackUrlJson.ValueKind != JsonValueKind.String)
		{
			throw new ArgumentException("Payment terminal device request 'callbackUrl' field must be a string", nameof(message));
		}

		// The kind check above ensures a string token, so GetString returns a value here.
		CallbackUrl = callbackUrlJson.GetString()!;

		// Runs after the payload checks, so only a fully parsed request gets this initial status.
		// The public setter lets other code move it on.
		PaymentApiStatus = RENNETOR.Common.RetailApi.PaymentApiStatus.InProgress;
	}

	/// <summary>
	/// The status of this request as communicated to the Link REST API.
	/// </summary>
	public RENNETOR.Common.RetailApi.PaymentApiStatus PaymentApiStatus { get; set; }
}
