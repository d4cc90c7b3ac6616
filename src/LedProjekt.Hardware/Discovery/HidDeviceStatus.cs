namespace LedProjekt.Hardware.Discovery;

/// <summary>
/// Classification of a discovered HID device; the names are the only meaning the shown code gives.
/// </summary>
public enum HidDeviceStatus
{
    Managed,
    KnownUnsupported,
    Generic
}
