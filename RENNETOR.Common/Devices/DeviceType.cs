using System.ComponentModel;
using System.Text.Json.Serialization;
using RENNETOR.Common.Messages;

namespace RENNETOR.Common.Devices;

/// <summary>
/// Defines the possible types of peripheral devices.
/// </summary>
[JsonConverter(typeof(EnumStringJsonConverter<DeviceType>))]
public enum DeviceType
{
    /// <summary>
    /// A printer device.
    /// </summary>
    [EnumJsonStringValue("printer")]
    [Description("Printer device")]
    Printer,

    /// <summary>
    /// A receipt printer device.
    /// </summary>
    [EnumJsonStringValue("receipt_printer")]
    [Description("Receipt printer device")]
    ReceiptPrinter,
    
    /// <summary>
    /// A payment terminal device.
    /// </summary>
    [EnumJsonStringValue("payment_terminal")]
    [Description("Payment terminal device")]
    PaymentTerminal
}
