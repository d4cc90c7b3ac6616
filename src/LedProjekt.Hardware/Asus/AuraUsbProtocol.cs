namespace LedProjekt.Hardware.Asus;

internal static class AuraUsbProtocol
{
    /// <summary>
    /// Shared by every product ID in MainboardPids.
    /// </summary>
    public const ushort VendorId = 0x0B05;
    // USB-HID report sizes: 65 bytes (address byte + 64 data bytes).
    public const int ReportSize = 65;

    /// <summary>
    /// 20 LEDs × 3 bytes + 5 header bytes = 65, one full report.
    /// </summary>
    public const int LedsPerPacket = 20;

    public const byte CmdHeader = 0xEC;

    // Aura USB protocol commands (as used by OpenRGB).
    public const byte CmdRequestFirmwareVersion = 0x82;
    public const byte CmdRequestConfigTable     = 0xB0;
    public const byte CmdSetGen                 = 0x52;

    // Motherboard LED commands.
    public const byte CmdMainboardEffect      = 0x35;
    public const byte CmdMainboardEffectColor = 0x36;
    public const byte CmdMainboardCommit      = 0x3F;
    public const byte CmdDirectMode           = 0x40;

    public const byte ModeOff    = 0x00;
    public const byte ModeStatic = 0x01;
    public const byte ModeDirect = 0xFF;

    // Reply headers at index 1 of read responses.
    public const byte ReplyConfigTable      = 0x30;
    public const byte ReplyFirmwareVersion  = 0x02;

    // Product IDs for motherboard LED control.
    public static readonly ushort[] MainboardPids = { 0x18F3, 0x1939, 0x19AF, 0x1AA6, 0x1BED };
}
