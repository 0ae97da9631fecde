/*
 * Immutable snapshot of a device, built with object initializers or copied with changes through
 * with-expressions. Every string property defaults to empty, so a bare instance holds no null
 * text.
 */
namespace GSPNToolV2.Core.Models;

public sealed record DeviceState
{
    /// <summary>
    /// Defaults to false, as do the three channel flags below, so new DeviceState() describes a
    /// disconnected device.
    /// </summary>
    public bool IsConnected { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public string Serial { get; init; } = string.Empty;
    public string Imei { get; init; } = string.Empty;
    public string Csc { get; init; } = string.Empty;
    public string Country { get; init; } = string.Empty;
    public string UsbMode { get; init; } = string.Empty;
    public string ComPort { get; init; } = string.Empty;
    public string AdbPort { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string Color { get; init; } = string.Empty;
    public string Ram { get; init; } = string.Empty;
    public string Storage { get; init; } = string.Empty;
    public string AndroidVersion { get; init; } = string.Empty;
    public string OneUiVersion { get; init; } = string.Empty;
    /// <summary>
    /// Each of the USB, COM and ADB channels has a flag paired with a status string further down.
    /// Nothing in the record keeps the two in step.
    /// </summary>
    public bool UsbConnected { get; init; }
    public bool ComConnected { get; init; }
    public bool AdbConnected { get; init; }
    public string UsbStatus { get; init; } = string.Empty;
    public string ComStatus { get; init; } = string.Empty;
    public string AdbStatus { get; init; } = string.Empty;
}
