/*
 * Reads barcodes from a serial port. Start opens the port described by the settings and hooks
 * DataReceived, which appends incoming text to a shared buffer, cuts it at the decoded terminator
 * and hands each piece to Publish. Publish cleans the code, checks its length and raises
 * CodeReceived through Post, using the SynchronizationContext captured at construction. Stop
 * closes and disposes the port and empties the buffer; Start calls Stop first, so a restart never
 * leaves the old port attached.
 */
using System.IO.Ports;
using System.Text;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class SerialBarcodeScanner : IDisposable
{
    private readonly ScannerSerialSetting _settings;
    /// <summary>
    /// Captured on the constructing thread; when null, events are raised on whichever thread
    /// delivers the serial data.
    /// </summary>
    private readonly SynchronizationContext? _context;
    private SerialPort? _port;
    private readonly StringBuilder _buffer = new();
    public event EventHandler<string>? CodeReceived;
    public event EventHandler<Exception>? ReadFailed;
    public bool IsOpen => _port?.IsOpen ?? false;

    public SerialBarcodeScanner(ScannerSerialSetting settings)
    {
        _settings = settings;
        _context = SynchronizationContext.Current;
    }

    public void Start()
    {
        Stop();
        // A disabled scanner simply stays closed, after any previous port has already been
        // stopped.
        if (!_settings.Enabled) return;
        if (string.IsNullOrWhiteSpace(_settings.PortName)) throw new InvalidOperationException("Seleccione a porta COM do scanner.");
        _port = new SerialPort(_settings.PortName, _settings.BaudRate, _settings.Parity, _settings.DataBits, _settings.StopBits) { Handshake = _settings.Handshake };
        _port.DataReceived += DataReceived;
        _port.Open();
        SerialDataPolling.Start(_port, DataReceived);
    }

    public void Stop()
    {
        if (_port is null) return;
        _port.DataReceived -= DataReceived;
        try { if (_port.IsOpen) _port.Close(); } catch { }
        _port.Dispose();
        _port = null;
        lock (_buffer) _buffer.Clear();
    }

    private void DataReceived(object sender, SerialDataReceivedEventArgs args)
    {
        try
        {
            var incoming = _port?.ReadExisting() ?? string.Empty;
            if (incoming.Length == 0) return;
            var terminator = Decode(_settings.Terminator);
            lock (_buffer)
            {
                _buffer.Append(incoming);
                // Each pass removes one terminated code: with buffer "A1\r\nB2\r\nB" and
                // terminator CR LF it publishes A1 and B2 and keeps B for the next read. An empty
                // terminator publishes nothing.
                while (terminator.Length > 0)
                {
                    var value = _buffer.ToString();
                    var index = value.IndexOf(terminator, StringComparison.Ordinal);
                    if (index < 0) break;
                    var raw = value[..index];
                    _buffer.Remove(0, index + terminator.Length);
                    Publish(raw);
                }
                // Drops leftover text once it exceeds twice MaximumLength, e.g. more than 40
                // characters when MaximumLength is 20, so unterminated input can't grow without
                // limit.
                if (_buffer.Length > _settings.MaximumLength * 2) _buffer.Clear();
            }
        }
        catch (Exception exception)
        {
            Post(() => ReadFailed?.Invoke(this, exception));
        }
    }

    private void Publish(string raw)
    {
        var code = raw.Trim();
        var prefix = Decode(_settings.PrefixToRemove);
        if (prefix.Length > 0 && code.StartsWith(prefix, StringComparison.Ordinal)) code = code[prefix.Length..];
        if (code.Length < _settings.MinimumLength || code.Length > _settings.MaximumLength) return;
        Post(() => CodeReceived?.Invoke(this, code));
    }

    private void Post(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    /// <summary>
    /// Turns the escape texts \r, \n and \t, in either case, into the matching control characters,
    /// so a setting written as \r\n becomes CR LF.
    /// </summary>
    internal static string Decode(string? value) => System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"\\[rnt]",
        match => char.ToLowerInvariant(match.Value[1]) switch { 'r' => "\r", 'n' => "\n", _ => "\t" },
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public void Dispose() => Stop();
}
