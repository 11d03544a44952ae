/*
 * Turns text arriving on a serial port into card-read events. StartAsync builds and opens the port
 * and hooks PortDataReceived, which collects characters into lines under a lock and passes each
 * finished line to Publish. Publish strips the configured prefix and suffix, normalizes the serial
 * and drops a repeat of the previous serial inside the debounce window before raising CardRead.
 * Exceptions while reading or publishing are reported through ReaderError and do not escape the
 * port's event thread. StopAsync detaches and disposes the port and clears any partial line, while
 * DisposeAsync stops once and makes later StartAsync calls throw.
 */
using System.IO.Ports;
using System.Text;
using Zenvitor.PosGourmet.Core.ConsumptionCards;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class SerialConsumptionCardReader : ICardReader, IAsyncDisposable
{
    private readonly ConsumptionCardReaderSetting _setting;
    /// <summary>
    /// Holds the characters of a line not yet ended by CR or LF. It is kept between data events so
    /// a serial split across reads is joined, and it is only touched under _sync.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private readonly object _sync = new();
    private SerialPort? _port;
    /// <summary>
    /// Last published normalized serial and its time, used by Publish for debouncing. Suppressed
    /// reads do not update these, so the window runs from the last published read.
    /// </summary>
    private string _lastSerial = string.Empty;
    private DateTime _lastReadAt;
    private bool _disposed;

    public SerialConsumptionCardReader(ConsumptionCardReaderSetting setting)
    {
        _setting = setting ?? throw new ArgumentNullException(nameof(setting));
        if (_setting.Kind != ConsumptionCardReaderKind.Serial) throw new ArgumentException("O perfil informado não é um leitor série.", nameof(setting));
        if (string.IsNullOrWhiteSpace(_setting.PortName)) throw new ArgumentException("Seleccione a porta COM do leitor.", nameof(setting));
    }

    public bool IsRunning => _port?.IsOpen == true;
    public event EventHandler<ConsumptionCardReadEventArgs>? CardRead;
    public event EventHandler<Exception>? ReaderError;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (IsRunning) return Task.CompletedTask;
        _port = new SerialPort(_setting.PortName, _setting.BaudRate, _setting.Parity, _setting.DataBits, _setting.StopBits)
        {
            Encoding = Encoding.ASCII,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            DtrEnable = true,
            RtsEnable = true
        };
        _port.DataReceived += PortDataReceived;
        var port = _port;
        // Opening runs on the thread pool, and the local copy keeps the task on this port even if
        // StopAsync clears _port meanwhile. The token only stops the task if it is cancelled
        // before the task starts.
        return Task.Run(() => { port.Open(); SerialDataPolling.Start(port, PortDataReceived); }, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_port is null) return Task.CompletedTask;
        _port.DataReceived -= PortDataReceived;
        if (_port.IsOpen) _port.Close();
        _port.Dispose();
        _port = null;
        lock (_sync) _buffer.Clear();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
    }

    private void PortDataReceived(object sender, SerialDataReceivedEventArgs args)
    {
        try
        {
            var port = _port;
            if (port is null || !port.IsOpen) return;
            var data = port.ReadExisting();
            if (data.Length == 0) return;
            var completed = new List<string>();
            lock (_sync)
            {
                foreach (var character in data)
                {
                    // CR and LF both end a line and empty lines are skipped, so CRLF gives one
                    // line: "\r\nAB12\r\nCD" yields "AB12" and leaves "CD" buffered.
                    if (character is '\r' or '\n')
                    {
                        if (_buffer.Length > 0)
                        {
                            completed.Add(_buffer.ToString());
                            _buffer.Clear();
                        }
                    }
                    else if (!char.IsControl(character))
                    {
                        _buffer.Append(character);
                    }
                }
            }
            // Published outside the lock so event handlers never run while _sync is held.
            foreach (var item in completed) Publish(item);
        }
        catch (Exception exception)
        {
            ReaderError?.Invoke(this, exception);
        }
    }

    private void Publish(string raw)
    {
        if (!string.IsNullOrEmpty(_setting.Prefix) && raw.StartsWith(_setting.Prefix, StringComparison.OrdinalIgnoreCase)) raw = raw[_setting.Prefix.Length..];
        if (!string.IsNullOrEmpty(_setting.Suffix) && raw.EndsWith(_setting.Suffix, StringComparison.OrdinalIgnoreCase)) raw = raw[..^_setting.Suffix.Length];
        var normalized = CardSerialNormalizer.Normalize(raw);
        var now = DateTime.Now;
        // The comparison ignores case, and the window is clamped to 100–5000 ms, so a setting of
        // 50 acts as 100 and 10000 acts as 5000.
        if (normalized.Equals(_lastSerial, StringComparison.OrdinalIgnoreCase) && (now - _lastReadAt).TotalMilliseconds < Math.Clamp(_setting.DebounceMilliseconds, 100, 5000))
            return;
        _lastSerial = normalized;
        _lastReadAt = now;
        // The raw value passed here already has the prefix and suffix removed.
        CardRead?.Invoke(this, new ConsumptionCardReadEventArgs(new ConsumptionCardRead(raw, normalized, now)));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SerialConsumptionCardReader));
    }
}
