using System.Windows.Forms;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Http;
using Zenvitor.PosGourmet.Tests.Payment;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>QR CLIENTE and REIMPRIMIR QR on OnlineOrdersForm, with the online ordering service (stubs/http) the
/// company's settings point at.</summary>
[Collection("HTTP stand-in")]
public sealed class OnlineQrTests(HttpStandIn api) : IDisposable
{
    private readonly OnlineStation _station = new(new OnlineOrderingSetting
    {
        ApiBaseUrl = api.Url("pedidos/api/v1/"), MenuBaseUrl = api.Url("pedidos/menu/"), EmployeeMenuBaseUrl = api.Url("pedidos/pos-mini/"),
        ApiKey = HttpStandIn.ApiKey
    });

    public void Dispose() => _station.Dispose();

    [Fact]
    public void A_customer_qr_publishes_the_catalogue_opens_a_slot_shows_and_prints_it_and_is_reprinted_from_the_open_slots() => FormDriver.Run(ui =>
    {
        _station.Setting("POS_PRINTING", "TextOutputDirectory", _station.File("tickets"));
        var shown = new List<string>();
        var slotColumns = new List<string>();
        ui.On<OnlineQrDisplayDialog>(dialog =>
        {
            shown.Add(FormDriver.Find<PictureBox>(dialog, _ => true).AccessibleDescription);
            // Printing only on the first showing leaves a single ticket file, which the Single
            // lookup below relies on.
            if (shown.Count == 1) FormDriver.Click(dialog, "&IMPRIMIR");
            FormDriver.Click(dialog, "&FECHAR");
        });
        ui.On<OnlineSlotSelectionDialog>(dialog =>
        {
            slotColumns.AddRange(FormDriver.Find<DataGridView>(dialog, _ => true).Columns.Cast<DataGridViewColumn>().Where(x => x.Visible).Select(x => x.HeaderText));
            FormDriver.Click(dialog, "REIMPRIMIR");
        });
        using var form = OnlineOrderTests.Open(ui, _station, 0);
        Assert.Contains("API DIRECTA: activa • Sync SERVER independente", OnlineOrderTests.Labels(form));

        FormDriver.Click(form, "QR CLIENTE");
        ui.Until(() => shown.Count == 1, "the QR");
        FormDriver.Click(form, "REIMPRIMIR QR");
        ui.Until(() => shown.Count == 2, "the reprinted QR");

        var slot = _station.Exchange.Read().Slots.Single();
        Assert.Equal((OnlineSlotStatus.Active, _station.Shift.Id), (slot.Status, slot.ShiftId));
        // Both showings carry the same public URL, so the reprint reuses the one stored slot
        // instead of opening a new one.
        Assert.Equal(new[] { slot.PublicUrl, slot.PublicUrl }, shown);
        // Task.Run keeps the blocking wait on .Result off the UI thread's synchronization context.
        Assert.Contains("\"Muamba de Galinha\"", Task.Run(() => api.Get(slot.PublicUrl)).Result);
        Assert.Equal(new[] { "Data / Hora", "Turno", "Estado", "Código" }, slotColumns);
        var ticket = File.ReadAllText(Directory.GetFiles(_station.File("tickets"), "Pedido_Online_QR_*.txt", SearchOption.AllDirectories).Single());
        Assert.Contains("QR: " + slot.PublicUrl, ticket);
        Assert.Contains($"TURNO: {_station.Shift.Id}", ticket);
    });
}
