/*
 * Wraps one opened HID handle to an Aura USB motherboard controller and frames 65-byte reports for
 * it. Init probes the firmware version with output/input reports, falls back to feature reports,
 * and records the transport that worked in ReportStrategy. The config table read, SendDirect and
 * SetGeneration then reuse that transport. All exchanges share one pair of scratch buffers under a
 * single lock, so calls from several threads run one at a time.
 */
using HidSharp;
using System;
using System.Linq;

namespace LedProjekt.Hardware.Asus;

public sealed class AuraUsbDevice : IDisposable
{
    private readonly HidDevice _hidDevice;
    private readonly HidStream _stream;
    private bool _disposed;

    // Opaque device path from HidSharp; used to distinguish two boards that
    // share the same VID/PID.
    public string DevicePath { get; }

    public int VendorId => _hidDevice.VendorID;
    public int ProductId => _hidDevice.ProductID;

    public string FirmwareVersion { get; private set; } = string.Empty;
    public byte[] ConfigTable      { get; private set; } = new byte[60];

    /// <summary>
    /// Shared scratch buffers for every exchange; each is cleared before it is filled, so bytes
    /// from an earlier report never carry into the next one.
    /// </summary>
    private readonly byte[] _readBuffer  = new byte[AuraUsbProtocol.ReportSize];
    private readonly byte[] _writeBuffer = new byte[AuraUsbProtocol.ReportSize];
    /// <summary>
    /// Guards the buffers, the stream and _disposed; the Try methods take no lock themselves and
    /// rely on ReadFirmwareVersion holding it.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    public AuraUsbDevice(HidDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        _hidDevice = device;
        DevicePath = device.DevicePath;
        MaxOutputReportLength = device.GetMaxOutputReportLength();
        MaxInputReportLength  = device.GetMaxInputReportLength();

        _stream = device.Open();
        // Two-second timeouts make a read with no reply throw instead of blocking; in the firmware
        // probe that exception is caught and triggers the feature-report fallback.
        _stream.ReadTimeout  = 2000;
        _stream.WriteTimeout = 2000;
    }

    // Maximum report lengths reported by the HID driver.
    public int MaxOutputReportLength { get; }
    public int MaxInputReportLength  { get; }

    // Initialises the device: detects firmware via output/input (feature fallback)
    // and caches the 60-byte config table. Must be called before SetGeneration.
    public void Init()
    {
        // Order matters: ReadFirmwareVersion sets ReportStrategy, which ReadConfigTable reads to
        // pick its transport. Each call takes the lock separately, so it is not held between them.
        FirmwareVersion = ReadFirmwareVersion();
        ConfigTable     = ReadConfigTable();
    }

    // Counts for the motherboard commands.
    public int NumAddressableHeaders   => ConfigTable[2];  // addressable headers
    /// <summary>
    /// ReadConfigTable drops the first four reply bytes, so each index here is four less than in
    /// the raw reply; index 27 is reply byte 31.
    /// </summary>
    public int NumOnboardMainboardLeds => ConfigTable[27];
    public int NumOnboardRgbHeaders    => ConfigTable[29]; // RGB ports

    /// <summary>
    /// -1 until Init, 0 for output/input reports, 1 for feature reports; senders test only for 1,
    /// so -1 and 0 both use Write.
    /// </summary>
    public int ReportStrategy { get; private set; } = -1;

    /// <summary>
    /// Overwritten by each failed probe, so when both strategies fail it holds the feature
    /// attempt's error.
    /// </summary>
    public string LastWriteError { get; private set; } = string.Empty;

    /// <summary>
    /// The first strategy that returns a non-null version wins and fixes ReportStrategy; if both
    /// return null, InvalidOperationException is thrown.
    /// </summary>
    private string ReadFirmwareVersion()
    {
        using (_gate.EnterScope())
        {
            string? result = TryFirmware_OutputInput();
            if (result != null) { ReportStrategy = 0; return result; }

            result = TryFirmware_Feature();
            if (result != null) { ReportStrategy = 1; return result; }

            throw new System.InvalidOperationException(
                $"Both output and feature report strategies failed. LastError: {LastWriteError}");
        }
    }

    /// <summary>
    /// Any failure, including a read timeout, yields null instead of an exception so the caller can
    /// try feature reports next.
    /// </summary>
    private string? TryFirmware_OutputInput()
    {
        try
        {
            Array.Clear(_writeBuffer);
            _writeBuffer[0] = AuraUsbProtocol.CmdHeader;
            _writeBuffer[1] = AuraUsbProtocol.CmdRequestFirmwareVersion;
            _stream.Write(_writeBuffer, 0, AuraUsbProtocol.ReportSize);

            Array.Clear(_readBuffer);
            int n = _stream.Read(_readBuffer, 0, AuraUsbProtocol.ReportSize);
            // At least 18 bytes are needed: byte 1 is the reply marker and bytes 2 to 17 hold a
            // 16-character ASCII version whose NUL padding TrimEnd removes.
            if (n >= 18 && _readBuffer[1] == AuraUsbProtocol.ReplyFirmwareVersion)
                return System.Text.Encoding.ASCII.GetString(_readBuffer, 2, 16).TrimEnd('\0');

            LastWriteError = $"Output strategy: bad reply byte {_readBuffer[1]:X2} (expected 02)";
            return null;
        }
        catch (Exception ex) { LastWriteError = $"Output strategy: {ex.GetType().Name}: {ex.Message}"; return null; }
    }

    private string? TryFirmware_Feature()
    {
        try
        {
            Array.Clear(_writeBuffer);
            _writeBuffer[0] = AuraUsbProtocol.CmdHeader;
            _writeBuffer[1] = AuraUsbProtocol.CmdRequestFirmwareVersion;
            _stream.SetFeature(_writeBuffer, 0, AuraUsbProtocol.ReportSize);

            Array.Clear(_readBuffer);
            // HidSharp takes the report ID for GetFeature from byte 0 of the buffer, so the header
            // is placed there before the call.
            _readBuffer[0] = AuraUsbProtocol.CmdHeader;
            _stream.GetFeature(_readBuffer, 0, AuraUsbProtocol.ReportSize);
            if (_readBuffer[1] == AuraUsbProtocol.ReplyFirmwareVersion)
                return System.Text.Encoding.ASCII.GetString(_readBuffer, 2, 16).TrimEnd('\0');

            LastWriteError = $"Feature strategy: bad reply byte {_readBuffer[1]:X2} (expected 02)";
            return null;
        }
        catch (Exception ex) { LastWriteError = $"Feature strategy: {ex.GetType().Name}: {ex.Message}"; return null; }
    }

    /// <summary>
    /// Sends the config request and returns reply bytes 4 to 63 as a new 60-byte array; a short
    /// read on the output path or a wrong marker throws InvalidOperationException.
    /// </summary>
    private byte[] ReadConfigTable()
    {
        using (_gate.EnterScope())
        {
            Array.Clear(_writeBuffer);
            _writeBuffer[0] = AuraUsbProtocol.CmdHeader;
            _writeBuffer[1] = AuraUsbProtocol.CmdRequestConfigTable;

            Array.Clear(_readBuffer);
            if (ReportStrategy == 1)
            {
                _stream.SetFeature(_writeBuffer, 0, AuraUsbProtocol.ReportSize);
                _readBuffer[0] = AuraUsbProtocol.CmdHeader;
                _stream.GetFeature(_readBuffer, 0, AuraUsbProtocol.ReportSize);
            }
            else
            {
                _stream.Write(_writeBuffer, 0, AuraUsbProtocol.ReportSize);
                int read = _stream.Read(_readBuffer, 0, AuraUsbProtocol.ReportSize);
                // 64 bytes are required because the copy below reads up to index 63.
                if (read < 64)
                    throw new System.InvalidOperationException($"Aura USB config table: short read ({read} bytes).");
            }

            if (_readBuffer[1] != AuraUsbProtocol.ReplyConfigTable)
                throw new System.InvalidOperationException(
                    $"Aura USB config table: bad reply byte 0x{_readBuffer[1]:X2} (expected 0x30).");
            var tbl = new byte[60];
            Array.Copy(_readBuffer, 4, tbl, 0, 60);
            return tbl;
        }
    }

    // Motherboard direct mode (0xEC command 0x40), 20 LEDs per chunk.
    // Chunk format: [0xEC, 0x40, flags|directChannel, startIdx, count, RGB×count]
    // Bit 0x80 of flags = apply/commit on last chunk.
    public void SendDirect(byte directChannel, System.ReadOnlySpan<byte> rgbTriplets)
    {
        // Input must be whole RGB triplets and at most 255 LEDs, because the start index and the
        // count each travel in one byte.
        ArgumentOutOfRangeException.ThrowIfNotEqual(rgbTriplets.Length % 3, 0, nameof(rgbTriplets));
        int total = rgbTriplets.Length / 3;
        ArgumentOutOfRangeException.ThrowIfGreaterThan(total, byte.MaxValue, nameof(rgbTriplets));
        // Zero LEDs sends nothing, not even a commit packet.
        if (total == 0) return;

        using (_gate.EnterScope())
        {
            // Checked inside the lock so Dispose cannot close the stream between this check and
            // the writes.
            ObjectDisposedException.ThrowIf(_disposed, this);

            int sent = 0;
            while (sent < total)
            {
                int remain = total - sent;
                int chunk  = Math.Min(AuraUsbProtocol.LedsPerPacket, remain);
                // For 45 LEDs the loop sends chunks of 20, 20 and 5 with start indices 0, 20 and
                // 40, and only the third has last set.
                bool last  = (sent + chunk) == total;

                Array.Clear(_writeBuffer);
                _writeBuffer[0] = AuraUsbProtocol.CmdHeader;
                _writeBuffer[1] = AuraUsbProtocol.CmdDirectMode;
                // The flag is ORed with directChannel, so a channel value with bit 0x80 set would
                // mark every chunk as last.
                _writeBuffer[2] = (byte)((last ? 0x80 : 0x00) | directChannel);
                _writeBuffer[3] = (byte)sent;
                _writeBuffer[4] = (byte)chunk;

                for (int i = 0; i < chunk; i++)
                {
                    int srcOff = (sent + i) * 3;
                    // The payload starts after five header bytes; 20 LEDs fill bytes 5 to 64,
                    // exactly one 65-byte report.
                    int dstOff = 5 + i * 3;
                    _writeBuffer[dstOff]     = rgbTriplets[srcOff];
                    _writeBuffer[dstOff + 1] = rgbTriplets[srcOff + 1];
                    _writeBuffer[dstOff + 2] = rgbTriplets[srcOff + 2];
                }

                if (ReportStrategy == 1)
                    _stream.SetFeature(_writeBuffer, 0, AuraUsbProtocol.ReportSize);
                else
                    _stream.Write(_writeBuffer, 0, AuraUsbProtocol.ReportSize);

                sent += chunk;
            }
        }
    }

    // Tells the Aura USB firmware which device generation to expect.
    public void SetGeneration(byte generation)
    {
        using (_gate.EnterScope())
        {
            // Packet is header, CmdSetGen, 0x53, 0x00, generation; before Init sets
            // ReportStrategy, the output-report path is taken.
            Array.Clear(_writeBuffer);
            _writeBuffer[0] = AuraUsbProtocol.CmdHeader;
            _writeBuffer[1] = AuraUsbProtocol.CmdSetGen;
            _writeBuffer[2] = 0x53;
            _writeBuffer[3] = 0x00;
            _writeBuffer[4] = generation;

            // Same transport as the firmware detection picked, as SendDirect does.
            if (ReportStrategy == 1)
                _stream.SetFeature(_writeBuffer, 0, AuraUsbProtocol.ReportSize);
            else
                _stream.Write(_writeBuffer, 0, AuraUsbProtocol.ReportSize);
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Later calls return early without touching the stream again.
            if (_disposed) return;
            _disposed = true;
            _stream.Dispose();
        }
    }
}
