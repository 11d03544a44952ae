/*
 * Drives a customer line display over a serial port. The port opens on first use, and
 * Epson-protocol displays get their initialization bytes right after opening. Each ShowAsync
 * clears the screen, then writes all configured rows as one encoded payload. A single-slot
 * semaphore serializes opening, writing and disposal, so a clear and the rows after it are never
 * interleaved with another call. The constructor validates the settings and clamps the timeout on
 * the settings object itself, and the port later uses that value for its read and write timeouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.PosGourmet.Core.Contracts;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class SerialLineDisplay : ILineDisplay, IAsyncDisposable
{
    private static readonly byte[] EpsonInitialize = [0x1B, 0x40];
    private static readonly byte[] ClearScreen = [0x0C];

    private readonly SerialLineDisplaySetting _setting;
    /// <summary>
    /// Taken by open, clear, show and dispose; WriteBytesAsync does not take it itself, so every
    /// caller must already hold it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SerialPort? _port;
    private bool _disposed;

    public bool IsOpen => _port?.IsOpen == true;

    public SerialLineDisplay(SerialLineDisplaySetting setting)
    {
        _setting = setting ?? throw new ArgumentNullException(nameof(setting));
        Validate(setting);
    }

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Second check under the gate: EnsureOpenAsync tests IsOpen without the lock, so two
            // concurrent first calls can both get here, and only the first creates a port.
            if (IsOpen) return;
            // DTR is always raised, but RTS is raised only when no handshake is configured;
            // otherwise RTS is left to the handshake.
            _port = new SerialPort(_setting.PortName, _setting.BaudRate, _setting.Parity, _setting.DataBits, _setting.StopBits)
            {
                Handshake = _setting.Handshake,
                ReadTimeout = _setting.TimeoutMilliseconds,
                WriteTimeout = _setting.TimeoutMilliseconds,
                DtrEnable = true,
                RtsEnable = _setting.Handshake == Handshake.None
            };
            // Open blocks, so it runs on the thread pool; the token only keeps it from starting
            // and cannot stop an open already under way.
            await Task.Run(_port.Open, cancellationToken).ConfigureAwait(false);
            if (_setting.Protocol == LineDisplayProtocol.Epson) await WriteBytesAsync(EpsonInitialize, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // After disposal _port is null, so this goes through OpenAsync and throws
        // ObjectDisposedException.
        await EnsureOpenAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await WriteBytesAsync(ClearScreen, cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task ShowAsync(IReadOnlyList<LineDisplayRow> rows, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        await EnsureOpenAsync(cancellationToken).ConfigureAwait(false);
        // Always yields exactly _setting.Rows lines: extra rows are ignored and missing ones
        // become empty rows, so Rows 2 with one row gives that row, then a blank line.
        var lines = Enumerable.Range(0, _setting.Rows)
            .Select(index => LineDisplayFormatter.Format(index < rows.Count ? rows[index] : new LineDisplayRow(string.Empty, ""), _setting.Columns));
        // Lines are joined with CR LF and have no trailing break; formatting and encoding happen
        // before the gate, so the lock covers only the writes.
        var payload = GetEncoding().GetBytes(string.Join("\r\n", lines));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteBytesAsync(ClearScreen, cancellationToken).ConfigureAwait(false);
            await WriteBytesAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before waiting, so a later OpenAsync throws at once; the wait lets a write already
        // in progress finish before the port is closed and the gate is disposed.
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_port?.IsOpen == true) _port.Close();
            _port?.Dispose();
            _port = null;
        }
        finally { _gate.Release(); _gate.Dispose(); }
    }

    private async Task EnsureOpenAsync(CancellationToken cancellationToken)
    {
        if (!IsOpen) await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteBytesAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        var port = _port ?? throw new InvalidOperationException("A porta do visor não está aberta.");
        // Each write is flushed, so the bytes leave before the caller releases the gate.
        await port.BaseStream.WriteAsync(bytes.AsMemory(), cancellationToken).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any setting other than Ascii or Utf8 falls back to Latin1.
    /// </summary>
    private Encoding GetEncoding() => _setting.Encoding switch
    {
        LineDisplayEncoding.Ascii => Encoding.ASCII,
        LineDisplayEncoding.Utf8 => Encoding.UTF8,
        _ => Encoding.Latin1
    };

    private static void Validate(SerialLineDisplaySetting setting)
    {
        if (string.IsNullOrWhiteSpace(setting.PortName)) throw new ArgumentException("Seleccione a porta COM do visor.", nameof(setting));
        if (setting.BaudRate < 300) throw new ArgumentOutOfRangeException(nameof(setting), "A velocidade da porta é inválida.");
        if (setting.DataBits is < 5 or > 8) throw new ArgumentOutOfRangeException(nameof(setting), "Os bits de dados devem estar entre 5 e 8.");
        if (setting.Columns is < 8 or > 80) throw new ArgumentOutOfRangeException(nameof(setting), "O visor deve ter entre 8 e 80 colunas.");
        if (setting.Rows is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(setting), "O visor deve ter entre 1 e 4 linhas.");
        // The timeout is clamped rather than rejected and written back into the shared settings
        // object, so 50 becomes 200 and 30000 becomes 10000.
        setting.TimeoutMilliseconds = Math.Clamp(setting.TimeoutMilliseconds, 200, 10_000);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SerialLineDisplay));
    }
}
