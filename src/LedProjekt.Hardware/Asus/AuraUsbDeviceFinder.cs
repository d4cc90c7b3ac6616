/*
 * Lazily lists Aura motherboard HID devices, walking MainboardPids in declared order.
 * FindMainboardDevice returns the first device or null, so enumeration stops after the first PID
 * that has any devices.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LedProjekt.Hardware.Asus;

public static class AuraUsbDeviceFinder
{
    // Finds all connected Aura motherboard controllers,
    // preferring the MI_02 interface.
    public static HidDevice? FindMainboardDevice()
    {
        return Enumerate().FirstOrDefault();
    }

    public static IEnumerable<HidDevice> Enumerate()
    {
        foreach (var pid in AuraUsbProtocol.MainboardPids)
        {
            var devices = DeviceList.Local
                .GetHidDevices(AuraUsbProtocol.VendorId, pid)
                .ToArray();
            if (devices.Length == 0) continue;

            // Devices whose path contains mi_02 in any case sort first; OrderBy is stable, so the
            // rest keep their enumeration order.
            foreach (var device in devices.OrderBy(d =>
                !d.DevicePath.Contains("mi_02", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
            {
                yield return device;
            }
        }
    }
}
