/*
 * Converts a density choice and the screen size into pixel sizes for the point-of-sale screens,
 * and keeps that choice in a JSON file for each company and workstation. Resolve picks a scale
 * factor from the mode: a fixed value, a clamped custom percent, or a rule based on screen size.
 * It then scales base sizes, giving each its own floor. The metrics record derives further sizes
 * and a profile from that same scale. The store falls back to defaults on any read error, writes
 * through a temporary file, and clamps the custom percent to the range Resolve uses.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Zenvitor.PosGourmet.WinForms;

internal enum PosUiDensityMode
{
    Automatic,
    Compact,
    Balanced,
    Touch,
    Custom
}

internal enum PosUiProfile
{
    Compact,
    Balanced,
    Touch
}

internal sealed class PosUiLayoutSettings
{
    /// <summary>
    /// Defaults to Automatic, the enum's zero value, so fresh or fallback settings size themselves
    /// from the screen.
    /// </summary>
    public PosUiDensityMode Mode { get; set; }

    /// <summary>
    /// Read only when Mode is Custom.
    /// </summary>
    public int CustomScalePercent { get; set; } = 88;
}

internal sealed record PosUiLayoutMetrics(
    double Scale,
    int HeaderHeight,
    int HeaderButtonHeight,
    int SidebarWidth,
    int CartWidth,
    int WorkspacePadding,
    int FamilyStripHeight,
    int SubFamilyStripHeight,
    int ToolbarHeight,
    int RoomButtonHeight,
    int ProductCardMinimumWidth,
    int ProductCardHeight,
    int ProductImageHeight,
    int TableCardHeight)
{
    /// <summary>
    /// Rounds first, then applies the floor: 420 at scale 0.76 gives 319, which stays above a floor
    /// of 260.
    /// </summary>
    public int ScaleWidth(int value, int minimum) => Math.Max(minimum, (int)Math.Round(value * Scale));

    public int ScaleHeight(int value, int minimum) => Math.Max(minimum, (int)Math.Round(value * Scale));

    public int ScaleX(int value) => (int)Math.Round(value * Scale);

    /// <summary>
    /// Compensation is added after the floor, so the result can move past the minimum.
    /// </summary>
    public int ScaleY(int value, int minimum = 0, int compensation = 0) => Math.Max(minimum, (int)Math.Round(value * Scale)) + compensation;

    /// <summary>
    /// Fixed modes land as follows: 0.76 and the automatic 0.78 are Compact, 0.88 is Balanced, and
    /// 1.00 or more is Touch.
    /// </summary>
    public PosUiProfile Profile => Scale < 0.82 ? PosUiProfile.Compact : Scale < 0.95 ? PosUiProfile.Balanced : PosUiProfile.Touch;

    public int ToolbarButtonHeight => ScaleHeight(44, 36);

    /// <summary>
    /// Fixed widths that are not scaled; only the profile switches between them.
    /// </summary>
    public int ReservationButtonWidth => Profile == PosUiProfile.Compact ? 126 : 150;

    public int MaximumSearchWidth => ScaleWidth(420, 260);

    public int MinimumTitleWidth => ScaleWidth(180, 140);

    public int MinimumSearchLeft => MinimumTitleWidth + ScaleWidth(28, 20);
}

internal static class PosUiLayout
{
    internal const int MinimumCustomScale = 70;
    internal const int MaximumCustomScale = 160;

    public static PosUiLayoutMetrics Resolve(PosUiLayoutSettings settings, Size screen)
    {
        settings ??= new PosUiLayoutSettings();
        // Automatic, and any value not listed here, falls through to the screen rule.
        var scale = settings.Mode switch
        {
            PosUiDensityMode.Compact => 0.76,
            PosUiDensityMode.Balanced => 0.88,
            PosUiDensityMode.Touch => 1.00,
            PosUiDensityMode.Custom => Math.Clamp(settings.CustomScalePercent, MinimumCustomScale, MaximumCustomScale) / 100.0,
            _ => AutomaticScale(screen)
        };

        // Same rounding as ScaleWidth, but it uses the local scale before the record exists.
        int S(int value, int minimum) => Math.Max(minimum, (int)Math.Round(value * scale));
        // Keeps 60 px above the header buttons. At 0.76: S(104,82) gives 82 and 60+S(42,36) gives
        // 96, so the header is 96.
        var headerHeight = Math.Max(S(104, 82), 60 + S(42, 36));
        // Room for the buttons, a horizontal scrollbar and 18 px, but never less than S(70,54).
        var familyStripHeight = Math.Max(
            S(42, 34) + SystemInformation.HorizontalScrollBarHeight + 18,
            S(MinimumCustomScale, 54));
        // Arguments are positional and must follow the record's parameter order. A cart width of
        // S(380,370) barely shrinks: at 0.76 it gives 289, which is floored to 370.
        return new PosUiLayoutMetrics(
            scale,
            headerHeight,
            S(42, 36),
            S(215, 165),
            S(380, 370),
            S(18, 10),
            familyStripHeight,
            Math.Max(S(64, 50), S(38, 32) + SystemInformation.HorizontalScrollBarHeight + 16),
            S(76, 62),
            S(54, 40),
            S(170, 134),
            S(224, 174),
            S(116, 84),
            S(150, 116));
    }

    /// <summary>
    /// At 1920 wide and scale 1.0: 1920-215-380-36 leaves 1289, each card spans 170+14=184, so 7
    /// columns. A negative width still yields 1.
    /// </summary>
    public static int EstimateProductColumns(Size screen, PosUiLayoutMetrics metrics)
    {
        var available = screen.Width - metrics.SidebarWidth - metrics.CartWidth - metrics.WorkspacePadding * 2;
        var cardSpan = metrics.ProductCardMinimumWidth + Math.Max(10, metrics.ScaleWidth(14, 10));
        return Math.Max(1, available / Math.Max(1, cardSpan));
    }

    private static double AutomaticScale(Size screen)
    {
        // A 1366x768 screen returns 0.78 here because its height is 800 or less.
        if (screen.Width <= 1100 || screen.Height <= 800) return 0.78;
        if (screen.Width <= 1400 || screen.Height <= 900) return 0.88;
        // Screens larger than the earlier limits but smaller than 1920x1080 are clamped up to 1.0.
        // A 2560x1440 screen gives 1.33.
        return Math.Round(Math.Clamp(Math.Min(screen.Width / 1920.0, screen.Height / 1080.0), 1.0, 1.5), 2);
    }
}

internal sealed class PosUiLayoutSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly string _filePath;

    public PosUiLayoutSettingsStore(int companyId, string? rootDirectory = null, string? workstationIdentity = null)
    {
        var defaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Gourmet CSharp", "postos");
        var root = rootDirectory ?? defaultRoot;
        // Characters invalid in file names, and both slashes, become underscores, so the identity
        // can serve as a single file-name segment.
        var safeIdentity = new string((workstationIdentity ?? Infrastructure.PosWorkstationIdentity.CurrentOperationalWorkstation)
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) || character is '\\' or '/' ? '_' : character)
            .ToArray());
        if (safeIdentity.Length > 80)
        {
            safeIdentity = safeIdentity[..80];
        }

        _filePath = Path.Combine(root, $"layout-empresa-{companyId}-{safeIdentity}.json");
    }

    public PosUiLayoutSettings Read()
    {
        try
        {
            if (!File.Exists(_filePath)) return new PosUiLayoutSettings();
            var settings = System.Text.Json.JsonSerializer.Deserialize<PosUiLayoutSettings>(File.ReadAllText(_filePath), JsonOptions)
                ?? new PosUiLayoutSettings();
            settings.CustomScalePercent = Math.Clamp(settings.CustomScalePercent, PosUiLayout.MinimumCustomScale, PosUiLayout.MaximumCustomScale);
            return settings;
        }
        catch
        {
            // A corrupt or unreadable file silently yields defaults, which means Automatic mode.
            return new PosUiLayoutSettings();
        }
    }

    public void Save(PosUiLayoutSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.CustomScalePercent = Math.Clamp(settings.CustomScalePercent, PosUiLayout.MinimumCustomScale, PosUiLayout.MaximumCustomScale);
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath) ?? throw new InvalidOperationException("Não foi possível determinar a pasta da configuração visual."));
        // Process id plus a GUID keeps concurrent saves from sharing a temporary file.
        var temporaryPath = _filePath + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
            // Overwrite is true, so the previous settings are replaced by one move.
            File.Move(temporaryPath, _filePath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this only cleans up after a
            // failed write or move, whose exception still propagates.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
