using System.ComponentModel;
using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Defines the possible statusses for a device.
/// </summary>
[JsonConverter(typeof(EnumStringJsonConverter<DeviceStatus>))]
public enum DeviceStatus
{
    /// <summary>
    /// The device is free to accept a request.
    /// </summary>
    [EnumJsonStringValue("available")]
    [Description("Available for requests")]
    Available,

    /// <summary>
    /// The device is temporarily unavailable to accept a request, but will be available after some time.
    /// </summary>
    [EnumJsonStringValue("busy")]
    [Description("Busy / temporarily unavailable for requests")]
    Busy,
    
    /// <summary>
    /// The device is currently unavailable to accept a request.
    /// </summary>
    [EnumJsonStringValue("unavailable")]
    [Description("Unavailable for requests")]
    Unavailable
}
