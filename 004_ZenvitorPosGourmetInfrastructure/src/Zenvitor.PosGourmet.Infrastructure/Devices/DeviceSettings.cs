/*
 * Declares the choice lists and serial-port setting holders for line displays, scales, scanners,
 * print format and consumption card readers. The three classes are plain mutable property bags
 * with defaults and no validation, so any value assigned to them is kept as given.
 */
using System.IO.Ports;

namespace Zenvitor.PosGourmet.Infrastructure;

public enum LineDisplayProtocol
{
    PosD111,
    Epson
}

public enum LineDisplayEncoding
{
    Epson,
    Ascii,
    Utf8
}

public enum ScaleSerialProtocol
{
    Standard,
    Toledo,
    Filizola,
    Dibal,
    Datecs
}

public enum PosPrintFormat
{
    Text,
    Crystal
}

public enum ConsumptionCardReaderKind
{
    Keyboard,
    Serial
}

/// <summary>
/// Holds a scale's serial parameters; a new instance is disabled with an empty port name, and the
/// defaults give 9600 baud, no parity, 8 data bits and one stop bit.
/// </summary>
public sealed class ScaleSerialSetting
{
    public bool Enabled { get; set; }
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public string RequestCommand { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1500 ms; the setter accepts any int, zero and negative values included.
    /// </summary>
    public int TimeoutMilliseconds { get; set; } = 1500;
    /// <summary>
    /// Has no initialiser, so it starts at Standard, the enum's first member with value 0.
    /// </summary>
    public ScaleSerialProtocol Protocol { get; set; }
}

public sealed class ScannerSerialSetting
{
    public bool Enabled { get; set; }
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;
    public string Terminator { get; set; } = "\\r";
    public string PrefixToRemove { get; set; } = string.Empty;
    /// <summary>
    /// The length bounds default to 3 and 128; nothing here checks that the minimum stays at or
    /// below the maximum.
    /// </summary>
    public int MinimumLength { get; set; } = 3;
    public int MaximumLength { get; set; } = 128;
}

public sealed class ConsumptionCardReaderSetting
{
    /// <summary>
    /// Unlike the other two holders this one has no Enabled flag, and it defaults to Serial rather
    /// than the enum's zero member Keyboard.
    /// </summary>
    public ConsumptionCardReaderKind Kind { get; set; } = ConsumptionCardReaderKind.Serial;
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.None;
    public int DataBits { get; set; } = 8;
    public StopBits StopBits { get; set; } = StopBits.One;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 800 ms; any int is accepted unchanged.
    /// </summary>
    public int DebounceMilliseconds { get; set; } = 800;
}
