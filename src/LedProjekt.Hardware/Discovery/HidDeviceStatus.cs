namespace LedProjekt.Hardware.Discovery;

/// <summary>
/// Classification of a discovered HID device.
/// </summary>
public enum HidDeviceStatus
{
    Managed,
    KnownUnsupported,
    Generic
}
