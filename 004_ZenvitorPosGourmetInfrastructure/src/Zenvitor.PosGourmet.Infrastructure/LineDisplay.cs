/*
 * Holds the serial line, screen size, protocol, text encoding and timeout settings for a line
 * display, defaulting to 9600 baud, 8 data bits, no parity, one stop bit, no handshake and a 20 by
 * 2 screen.
 */
using System.IO.Ports;
using System.Text;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class SerialLineDisplaySetting
{
    public bool Enabled { get; set; }
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;
    public Handshake Handshake { get; set; } = Handshake.None;
    public int Columns { get; set; } = 20;
    public int Rows { get; set; } = 2;
    public LineDisplayProtocol Protocol { get; set; }
    public LineDisplayEncoding Encoding { get; set; }
    public int TimeoutMilliseconds { get; set; } = 1500;
}
