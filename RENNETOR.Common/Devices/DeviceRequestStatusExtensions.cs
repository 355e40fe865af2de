using System;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Extension methods for <see cref="DeviceRequestStatus"/>.
/// </summary>
public static class DeviceRequestStatusExtensions
{
	/// <summary>
	/// Returns true if the state is one of the final states (<see cref="DeviceRequestStatus.Rejected"/>, <see cref="DeviceRequestStatus.Failed"/> or <see cref="DeviceRequestStatus.Completed"/>),
	/// i.e. that the device action is no longer being processed.
	/// </summary>
	public static bool IsFinal(this DeviceRequestStatus status)
	{
		// Any value not listed, such as a cast integer, throws instead of being treated as final
		// or not.
		return status switch
		{
			DeviceRequestStatus.Rejected => true,
			DeviceRequestStatus.Completed => true,
			DeviceRequestStatus.Failed => true,
			DeviceRequestStatus.Received => false,
			DeviceRequestStatus.Accepted => false,
			DeviceRequestStatus.InProgress => false,
			_ => throw new ArgumentOutOfRangeException(nameof(status), status, null),
		};
	}
}
