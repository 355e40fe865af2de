using System.Text.Json.Serialization;

namespace RENNETOR.Common.Messages;

/// <summary>
/// A message exchanged between the Connector and a Tag cloud server using the Connector protocol.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "messageType")]
[JsonDerivedType(typeof(PluginQueryMessage), "pluginQuery")]
[JsonDerivedType(typeof(PluginListMessage), "pluginList")]
[JsonDerivedType(typeof(DeviceQueryMessage), "deviceQuery")]
[JsonDerivedType(typeof(DeviceListMessage), "deviceList")]
[JsonDerivedType(typeof(DeviceStatusMessage), "deviceStatus")]
[JsonDerivedType(typeof(DeviceRequestMessage), "deviceRequest")]
[JsonDerivedType(typeof(DeviceRequestStatusMessage), "deviceRequestStatus")]
[JsonDerivedType(typeof(ReloadConfigMessage), "reloadConfig")]
[JsonDerivedType(typeof(ReloadingConfigMessage), "reloadingConfig")]
[JsonDerivedType(typeof(ConnectorInfoQueryMessage), "connectorInfoQuery")]
[JsonDerivedType(typeof(ConnectorInfoMessage), "connectorInfo")]
public abstract class Message;
