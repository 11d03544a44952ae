/*
 * Drives three serial devices through a SerialPair whose far end the test plays. It checks the
 * bytes the line display controller writes, answers the scale's weight request in several answer
 * formats, and sends framed card reads to the consumption card reader. The pair is created as a
 * field and disposed with the class, and xUnit builds a new instance for each test, so nothing one
 * test received is left for another.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Zenvitor.PosGourmet.Core.ConsumptionCards;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Online;

/// <summary>The serial devices, each on a socat pty pair standing in for its cable (<see cref="SerialPair"/>).</summary>
public sealed class DeviceTests : IDisposable
{
    private readonly SerialPair _cable = new();

    public void Dispose() => _cable.Dispose();

    /// <summary>
    /// Maps each byte to one character, so the display's control bytes and accented letters compare
    /// as the same characters the expected string spells.
    /// </summary>
    private static string Latin1(byte[] bytes) => Encoding.GetEncoding("ISO-8859-1").GetString(bytes);

    [Fact]
    public void The_line_display_shows_the_idle_message_then_the_cart_s_last_line_and_total_as_the_pos_calls_it()
    {
        using var station = new OnlineStation();
        station.Setting("LINE_DISPLAY", "ENABLED", "1");
        station.Setting("LINE_DISPLAY", "PortName", _cable.Port);
        station.Setting("LINE_DISPLAY", "Protocol", "Epson");
        var account = station.Service.CreateAccountWithProduct(7, 1);
        station.Service.AddProduct(account.Id, 4);
        account = station.Service.GetAccount(account.Id);
        using var display = new LineDisplayController(station.Settings);
        var culture = CultureInfo.CurrentCulture;
        // The total's group and decimal separators follow the current culture, which is why the
        // expected total uses a non-breaking space and a comma; the finally restores the runner's
        // culture even if Show throws.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("pt-PT"); // the POS's number format (Program.cs)
        try { display.Show(null); display.Show(account); }
        finally { CultureInfo.CurrentCulture = culture; }
        // Waits for 88 bytes: 2 for the initialise sequence plus 43 for each screen (form feed,
        // two 20-character rows and one CR LF), so a partial write cannot fail the comparison.
        var written = Latin1(_cable.Received(x => x.Length >= 88));

        Assert.Equal("\u001b@" + "\fZENVITOR            \r\nPOS GOURMET         " + "\f1x Água Miner 420,00\r\nTOTAL    1\u00a0332,00 Kz", written);
    }

    [Fact]
    public void The_scale_is_asked_for_its_weight_and_its_answer_read_in_kilograms()
    {
        var settings = new AccessErpPosSettingsManager(new ZenvitorErpConfiguration());
        var scale = new ScaleSerialSetting { Enabled = true, PortName = _cable.Port, RequestCommand = "P\\r", Protocol = ScaleSerialProtocol.Toledo, TimeoutMilliseconds = 500 };
        decimal Weigh(string answer)
        {
            // The listener starts before the read so the request bytes are caught; the read runs
            // on its own task because it blocks until the answer sent below arrives or the 500 ms
            // timeout passes.
            var request = Task.Run(() => _cable.Received(x => x.Length > 0));
            var weight = Task.Run(() => settings.ReadScaleWeight(scale));
            Assert.Equal("P\r", Encoding.ASCII.GetString(request.Result));
            _cable.Send(answer);
            return weight.GetAwaiter().GetResult();
        }

        Assert.Equal(1.25m, Weigh("ST,GS,+001.250kg\r\n"));
        // With no unit the value is taken as kilograms, so 001.250 stays 1.25; only an explicit g
        // divides by 1000, so 750 g gives 0.75.
        Assert.Equal(1.25m, Weigh("ST,GS,+001.250\r\n")); // GS is the gross status, not grams
        Assert.Equal(0.75m, Weigh("ST,NT,  750 g\r\n"));
    }

    [Fact]
    public async Task The_card_reader_reports_each_card_passed_once_without_its_framing()
    {
        var reads = new BlockingCollection<ConsumptionCardRead>();
        await using var reader = new SerialConsumptionCardReader(new ConsumptionCardReaderSetting { PortName = _cable.Port, Prefix = ";", Suffix = "?" });
        reader.CardRead += (_, e) => reads.Add(e.Read);
        await reader.StartAsync();

        // The same card sent twice in a row is reported once; the prefix, suffix and line ending
        // are stripped, and the serial number is the raw value upper-cased with its spaces and
        // colons removed.
        _cable.Send(";04 a1:b2:c3 d4?\r\n");
        _cable.Send(";04 a1:b2:c3 d4?\r\n");
        _cable.Send(";0099887766?\r");

        Assert.True(reads.TryTake(out var first, 5000), "the reader reported no card");
        Assert.Equal(("04 a1:b2:c3 d4", "04A1B2C3D4"), (first.RawValue, first.SerialNumber));
        Assert.True(reads.TryTake(out var second, 5000) && second.SerialNumber == "0099887766");
        // A short wait proves the repeated card raised no third event.
        Assert.False(reads.TryTake(out _, 300));
    }
}
