/*
 * Shows the open accounts returned by PosService as a modal list of large touch buttons. The list
 * can be narrowed by zone cards and a search box, and one account can be excluded. Each Render
 * call queries the service again, rebuilds the zone cards and then the result buttons. The dialog
 * renders when it is first shown, on every change to the search text and on every zone-card click.
 * The zone chosen in _selectedZoneId is shared by RenderZones and the result filter. Clicking a
 * result sets SelectedAccount, and clicking the new-account button sets CreateNew; either click
 * then closes the dialog with OK.
 */
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class OpenAccountSearchDialog : Form
{
    private readonly PosService _service;
    /// <summary>
    /// Account left out of every render. When null, no account is excluded.
    /// </summary>
    private readonly Guid? _excludedAccountId;
    private readonly bool _allowNew;
    private readonly AccountVisibilityScope _visibilityScope;
    /// <summary>
    /// When set, accounts whose ShiftId differs are marked with a warning prefix and an orange
    /// colour. When null, no account is marked.
    /// </summary>
    private readonly int? _currentShiftId;
    private readonly bool _includeUnavailableTables;
    private readonly TextBox _search = new();
    private readonly FlowLayoutPanel _zones = new();
    private readonly FlowLayoutPanel _results = new();
    /// <summary>
    /// Null means all zones. Zone cards set it, and RenderZones clears it when that zone no longer
    /// has open accounts.
    /// </summary>
    private int? _selectedZoneId;
    /// <summary>
    /// Read by the caller after an OK result. Cancel leaves both this and CreateNew at their
    /// defaults.
    /// </summary>
    public Account? SelectedAccount { get; private set; }
    /// <summary>
    /// True only when the dialog closes through the new-account button. SelectedAccount stays null
    /// in that case.
    /// </summary>
    public bool CreateNew { get; private set; }

    public OpenAccountSearchDialog(
        PosService service,
        Guid? excludedAccountId,
        bool allowNew,
        AccountVisibilityScope? visibilityScope = null,
        int? currentShiftId = null,
        bool includeUnavailableTables = false)
    {
        _service = service;
        _excludedAccountId = excludedAccountId;
        _allowNew = allowNew;
        // A null scope means the unrestricted scope.
        _visibilityScope = visibilityScope ?? AccountVisibilityScope.Unrestricted;
        _currentShiftId = currentShiftId;
        _includeUnavailableTables = includeUnavailableTables;
        Text = "Localizar conta aberta";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(900, 650);
        BackColor = Theme.Background;
        Font = new("Segoe UI", 10);

        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new(22, 12, 12, 12) };
        var title = Theme.Label("LOCALIZAR CONTA ABERTA", 17, FontStyle.Bold, Theme.Text);
        title.Dock = DockStyle.Fill;
        title.TextAlign = ContentAlignment.MiddleLeft;
        title.AutoSize = false;
        var close = Theme.Button("CANCELAR", Theme.Red, 52);
        close.Dock = DockStyle.Right;
        close.Width = 150;
        // Setting DialogResult on a modal form closes it.
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        header.Controls.Add(title);
        header.Controls.Add(close);

        var root = new Panel { Dock = DockStyle.Fill, Padding = new(22), BackColor = Theme.Background };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 122, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        _zones.Dock = DockStyle.Fill;
        _zones.AutoScroll = true;
        _zones.WrapContents = false;
        _zones.FlowDirection = FlowDirection.LeftToRight;
        _zones.Padding = new(0, 5, 0, 5);

        _search.Dock = DockStyle.Fill;
        _search.Font = new("Segoe UI", 14);
        _search.PlaceholderText = "Pesquisar por mesa, conta, turno ou cliente...";
        // Each keystroke queries the service again and rebuilds every button.
        _search.TextChanged += (_, _) => Render();

        _results.Dock = DockStyle.Fill;
        _results.FlowDirection = FlowDirection.TopDown;
        _results.WrapContents = false;
        _results.AutoScroll = true;
        _results.Padding = new(0, 16, 0, 0);
        layout.Controls.Add(_zones, 0, 0);
        layout.Controls.Add(_search, 0, 1);
        // WinForms docks the last-added control first, so layout claims the top strip and _results
        // fills what is left. The header and root below follow the same rule.
        root.Controls.Add(_results);
        root.Controls.Add(layout);
        Controls.Add(root);
        Controls.Add(header);
        // The first render waits for Shown, and focus goes to the search box so typing filters at
        // once.
        Shown += (_, _) => { Render(); _search.Focus(); };
    }

    private void Render()
    {
        var accounts = _service.GetAllOpenAccounts(
                _visibilityScope,
                _includeUnavailableTables)
            .Where(x => _excludedAccountId is null || x.Id != _excludedAccountId)
            .ToList();
        // Zones are built first so a selected zone that has vanished is reset before the results
        // are filtered by it.
        RenderZones(accounts);
        _results.SuspendLayout();
        // The old buttons are copied before Clear so each can be disposed after it leaves the
        // collection.
        var previous = _results.Controls.Cast<Control>().ToArray();
        _results.Controls.Clear();
        foreach (var control in previous) control.Dispose();
        if (_allowNew)
        {
            var create = Theme.Button("＋  NOVA CONTA PARA DIVISÃO", Theme.Green, 60);
            // Width is at least 760, otherwise the panel width minus 28; a panel 856 wide gives
            // 828.
            create.Width = Math.Max(760, _results.ClientSize.Width - 28);
            create.TextAlign = ContentAlignment.MiddleLeft;
            create.Padding = new(18, 0, 0, 0);
            create.Click += (_, _) => { CreateNew = true; DialogResult = DialogResult.OK; };
            _results.Controls.Add(create);
        }

        var q = _search.Text.Trim();
        // The zone filter applies here only. Zone card counts ignore the search text.
        foreach (var a in accounts.Where(x => !_selectedZoneId.HasValue || x.CashRegisterTypeId == _selectedZoneId.Value))
        {
            // GetTable is only called when the table is available; otherwise the raw TableId is
            // shown.
            var tableUnavailable = !_service.HasAvailableTable(a.TableId);
            var tableName = tableUnavailable
                ? $"ID {a.TableId} — INDISPONÍVEL"
                : _service.GetTable(a.TableId).Name;
            var zoneName = ZoneName(a);
            // For example, with current shift 5 and account ShiftId 4, the second line becomes "⚠
            // TURNO Nº 4".
            var belongsToAnotherShift = _currentShiftId is not null && a.ShiftId != _currentShiftId.Value;
            // A ShiftId of zero or less is shown as an unidentified shift.
            var shiftText = a.ShiftId > 0 ? $"TURNO Nº {a.ShiftId}" : "TURNO NÃO IDENTIFICADO";
            var shiftPrefix = belongsToAnotherShift ? "⚠ " : string.Empty;
            // Number is padded to four digits, so 7 shows as #0007.
            var text = $"MESA {tableName}   •   CONTA #{a.Number:0000}\n{shiftPrefix}{shiftText}   •   {zoneName}";
            if (tableUnavailable)
            {
                text += "\nRECUPERAR — seleccionar uma mesa disponível";
            }

            // The customer name is searchable but is not displayed on the button.
            var all = text + " " + a.CustomerName;
            if (q.Length > 0 && !TextSearch.Contains(all, q)) continue;
            var accent = tableUnavailable || belongsToAnotherShift ? Theme.Orange : Theme.NavySoft;
            // Unavailable-table buttons are taller to fit the third recovery line.
            var b = Theme.Button(text, accent, tableUnavailable ? 100 : 76);
            b.Width = Math.Max(760, _results.ClientSize.Width - 28);
            b.TextAlign = ContentAlignment.MiddleLeft;
            // The right padding keeps the text clear of the 165-wide total label docked inside the
            // button.
            b.Padding = new(18, 0, 175, 0);
            var total = new Label
            {
                Dock = DockStyle.Right,
                Width = 165,
                Text = $"{a.Total:N2} Kz",
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new(0, 0, 16, 0),
                BackColor = accent,
                ForeColor = Color.White,
                Font = new("Segoe UI Semibold", 11),
                Cursor = Cursors.Hand
            };
            b.AccessibleName = $"Mesa {tableName}, conta {a.Number}, {shiftText}, {zoneName}, total {a.Total:N2} Kz";
            if (tableUnavailable)
            {
                b.AccessibleDescription = "Recuperação de nível 3: escolher uma mesa disponível, sem alterar linhas ou pagamentos.";
            }
            else if (belongsToAnotherShift)
            {
                b.AccessibleDescription = "Conta de outro turno. Ao abrir pode optar por mover para o turno actual.";
            }

            b.Click += (_, _) => { SelectedAccount = a; DialogResult = DialogResult.OK; };
            // The label covers part of the button, so it needs its own click handler with the same
            // result.
            total.Click += (_, _) => { SelectedAccount = a; DialogResult = DialogResult.OK; };
            // Each label creates its own Font, which is disposed together with the label.
            total.Disposed += (_, _) => total.Font.Dispose();
            b.Controls.Add(total);
            _results.Controls.Add(b);
        }
        _results.ResumeLayout();
    }

    private void RenderZones(IReadOnlyCollection<Account> accounts)
    {
        // Groups are keyed by both id and display name, then sorted by name.
        var zones = accounts.GroupBy(x => new { x.CashRegisterTypeId, Name = ZoneName(x) })
            .OrderBy(x => x.Key.Name)
            .ToList();
        // Falls back to all zones when no account carries the selected id.
        if (_selectedZoneId.HasValue && zones.All(x => x.Key.CashRegisterTypeId != _selectedZoneId.Value))
        {
            _selectedZoneId = null;
        }

        _zones.SuspendLayout();
        _zones.Controls.Clear();
        // The all card appears only when there are two or more zones, and its count is every
        // listed account.
        if (zones.Count > 1) AddZoneCard(null, "TODAS", accounts.Count);
        foreach (var zone in zones)
        {
            AddZoneCard(zone.Key.CashRegisterTypeId, zone.Key.Name, zone.Count());
        }

        if (zones.Count == 0)
        {
            var empty = Theme.Label("Não existem contas abertas nas zonas autorizadas.", 10, FontStyle.Bold, Theme.Muted);
            empty.AutoSize = false;
            empty.Size = new(500, 54);
            empty.TextAlign = ContentAlignment.MiddleLeft;
            _zones.Controls.Add(empty);
        }

        _zones.ResumeLayout();
    }

    private void AddZoneCard(int? zoneId, string name, int count)
    {
        // Null equals null here, so the all card is highlighted when no zone is selected.
        var selected = _selectedZoneId == zoneId;
        var button = Theme.Button($"{name.ToUpperInvariant()}\n{count} conta(s)", selected ? Theme.Orange : Theme.NavySoft, 54);
        button.Width = 170;
        button.Margin = new(0, 3, 8, 3);
        button.TextAlign = ContentAlignment.MiddleLeft;
        button.Padding = new(12, 0, 4, 0);
        button.Click += (_, _) => { _selectedZoneId = zoneId; Render(); };
        _zones.Controls.Add(button);
    }

    private static string ZoneName(Account account)
    {
        if (!string.IsNullOrWhiteSpace(account.CashRegisterTypeName)) return account.CashRegisterTypeName;
        // Fallback when the account has no type name: "Zona 3" for id 3, or an unidentified label
        // for ids of zero or less.
        return account.CashRegisterTypeId > 0 ? $"Zona {account.CashRegisterTypeId}" : "Zona não identificada";
    }
}
