/*
 * Links an action on one device to its manager, its request message and its ID, and tracks how far
 * the action has got. Status starts at Received when the request is built. SetStatus replaces the
 * status and its message together, so calling it without a message clears any earlier one.
 */
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

/// <summary>
/// A request to perform an action on a device, together with its current status.
/// </summary>
public abstract class DeviceRequest
{
	public IDeviceManager DeviceManager { get; }

	public DeviceRequestMessage RequestMessage { get; }

	public IDevice Device { get; }

	public string RequestId { get; }

	public DeviceRequestStatus Status { get; protected set; }

	public string? StatusMessage { get; protected set; }

	protected DeviceRequest(IDeviceManager deviceManager, IDevice device, string requestId, DeviceRequestMessage requestMessage)
	{
		DeviceManager = deviceManager;
		Device = device;
		RequestId = requestId;
		RequestMessage = requestMessage;
		Status = DeviceRequestStatus.Received;
		StatusMessage = null;
	}

	public void SetStatus(DeviceRequestStatus status, string? statusMessage = null)
	{
		Status = status;
		StatusMessage = statusMessage;
	}
}
