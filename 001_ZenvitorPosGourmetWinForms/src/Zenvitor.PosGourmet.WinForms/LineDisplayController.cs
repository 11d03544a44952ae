/*
 * Drives a serial line display from the selected account. Show builds two rows and hands them to
 * ShowCoreAsync without awaiting it: idle text when there is no account, or else the last item (or
 * the account number) plus the total. A one-slot semaphore makes writes and disposal take turns on
 * the shared display. Reload rereads the settings and marks the open display for rebuilding on the
 * next write. Failed writes are logged and the display is discarded, so the next write opens a new
 * one.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Controla o visor serial conforme a conta selecionada. Sem conta, mostra mensagens padrão;
/// com conta, mostra o último item visível (ou o número da conta) e o total.
/// </summary>
internal sealed class LineDisplayController : IDisposable
{
    private readonly AccessErpPosSettingsManager _settingsManager;
    private readonly string _idleProductLabel;
    /// <summary>
    /// ShowCoreAsync and Dispose both take this gate, so only one of them uses _display at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SerialLineDisplay? _display;
    private SerialLineDisplaySetting _setting;
    /// <summary>
    /// Cleared only after the old display is closed, so new settings apply on the next write.
    /// </summary>
    private bool _reloadRequested;
    private bool _disposed;

    public LineDisplayController(AccessErpPosSettingsManager settingsManager, string idleProductLabel = "POS GOURMET")
    {
        _settingsManager = settingsManager;
        _idleProductLabel = string.IsNullOrWhiteSpace(idleProductLabel) ? "POS GOURMET" : idleProductLabel.Trim();
        _setting = settingsManager.ReadLineDisplay();
    }

    public void Reload()
    {
        _reloadRequested = true;
        _setting = _settingsManager.ReadLineDisplay();
    }

    public void Show(Account? account)
    {
        if (_disposed)
            return;

        LineDisplayRow[] rows = account is null
            ? [new LineDisplayRow("ZENVITOR", ""), new LineDisplayRow(_idleProductLabel, "")]
            : BuildAccountRows(account);
        // The caller returns at once, and errors are handled inside ShowCoreAsync.
        _ = ShowCoreAsync(rows);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Blocks until any running write ends, so the display is not closed while it is in use.
        _gate.Wait();
        try
        {
            _display?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _display = null;
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }

    private async Task ShowCoreAsync(IReadOnlyList<LineDisplayRow> rows)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // When the display is disabled the rows are dropped and nothing is opened.
            if (_disposed || !_setting.Enabled)
                return;

            if (_reloadRequested)
            {
                if (_display is not null)
                    await _display.DisposeAsync().ConfigureAwait(false);

                _display = null;
                _reloadRequested = false;
            }

            // Opened lazily with the current settings, which covers both a reload and a failed
            // write.
            _display ??= new SerialLineDisplay(_setting);
            await _display.ShowAsync(rows, default).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // O balcão continua operacional mesmo se o visor estiver desconectado.
            AppDiagnostics.Log(ex, "Visor de linha serial");
            // Dropping the instance makes the next write try again with a new display.
            if (_display is not null)
            {
                try { await _display.DisposeAsync().ConfigureAwait(false); }
                catch { }

                _display = null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static LineDisplayRow[] BuildAccountRows(Account account)
    {
        // Removed lines are skipped. For account 7 with no visible lines the row reads "CONTA
        // 0007", and for quantity 2.5 it reads "2.5x" followed by the description.
        OrderLine? last = account.Lines.LastOrDefault(x => !x.IsRemoved);
        LineDisplayRow itemRow = last is null
            ? new LineDisplayRow($"CONTA {account.Number:0000}", "")
            : new LineDisplayRow($"{last.Quantity:0.##}x {last.Description}", $"{last.Total:N2}");

        return
        [
            itemRow,
            new LineDisplayRow("TOTAL", $"{account.Total:N2} Kz")
        ];
    }
}
