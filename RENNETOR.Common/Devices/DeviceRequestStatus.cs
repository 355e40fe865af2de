using System.ComponentModel;
using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Defines the possible status values for a device request throughout its lifecycle.
/// </summary>
[JsonConverter(typeof(EnumStringJsonConverter<DeviceRequestStatus>))]
public enum DeviceRequestStatus
{
    /// <summary>
    /// The request has been received by the server but not yet processed.
    /// </summary>
    [EnumJsonStringValue("received")]
    [Description("Received by server")]
    Received,

    /// <summary>
    /// The request has been accepted by the plugin and will be processed.
    /// </summary>
    [EnumJsonStringValue("accepted")]
    [Description("Accepted by plugin")]
    Accepted,

    /// <summary>
    /// The request has been rejected by the plugin and will not be processed.
    /// </summary>
    [EnumJsonStringValue("rejected")]
    [Description("Rejected by plugin")]
    Rejected,

    /// <summary>
    /// The request is currently being processed by the plugin.
    /// </summary>
    [EnumJsonStringValue("inProgress")]
    [Description("In progress")]
    InProgress,

    /// <summary>
    /// The request has been completed successfully.
    /// </summary>
    [EnumJsonStringValue("completed")]
    [Description("Completed successfully")]
    Completed,
    
    /// <summary>
    /// The request has failed and could not be processed.
    /// </summary>
    [EnumJsonStringValue("failed")]
    [Description("Failed")]
    Failed
}
