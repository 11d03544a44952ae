/*
 * Checks the dark/light switch of the main screen and the two session buttons. The constructor
 * points the settings root at a temporary folder and switches to a test product profile. Dispose
 * restores the light mode, the normal profile and the environment variable, and deletes the test
 * profile's registry key. Start reads the saved theme preference before building the main form, so
 * whatever was persisted decides how the next start looks. The test first declines the dark mode
 * and logs out. It then persists dark, starts again, checks that a themed form follows the dark
 * colours and exits with SAIR.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Pos;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.BackOffice;

/// <summary>The ☀/☾ switch of the POS header and its registry preference (under a product profile of the tests' own), TROCAR OPERADOR and SAIR.</summary>
[Collection(PosUi.Collection)]
public sealed class ThemeAndSessionTests : IDisposable
{
    private const string Profile = "POS Gourmet Testes";
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can put the earlier value back,
    /// including null.
    /// </summary>
    private readonly string? _settingsRoot = Environment.GetEnvironmentVariable(PosUi.SettingsRoot);

    public ThemeAndSessionTests()
    {
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _folder.File("config"));
        Theme.UseProductProfile(Profile);
    }

    public void Dispose()
    {
        Theme.SetRuntimeMode(false);
        Theme.UseProductProfile("POS Gourmet");
        // The key name is built from the test profile, so only that profile's stored preference is
        // deleted; a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Zenvitor\{Profile} CSharp", throwOnMissingSubKey: false);
        Environment.SetEnvironmentVariable(PosUi.SettingsRoot, _settingsRoot);
        _folder.Dispose();
    }

    /// <summary>Program.cs's start in demo mode: the theme preference read first, then the main screen.</summary>
    private MainForm Start(PosUi ui)
    {
        Theme.LoadPreference();
        var service = new PosService(new JsonPosRepository(_folder.File("pos.json")));
        // Started as an administrator demo session over the JSON catalogue in the temporary
        // folder.
        var form = new MainForm(service, _folder.File("pos.json"), "MODO DEMONSTRAÇÃO", new ErpUserSession(0, "DEMO", "Utilizador de demonstração", 3, 0, "Administrador", 1, 0, ""));
        // The main screen is ready once a control named TableCard exists.
        ui.Show(form, () => PosUi.All(form).Any(x => x.Name == "TableCard"));
        return form;
    }

    [Fact]
    public void The_theme_switch_asks_first_the_saved_dark_preference_starts_the_POS_dark_and_the_operator_changes_or_leaves() => PosUi.Run(ui =>
    {
        var light = Start(ui);
        // Every question box from here on is answered with No.
        ui.Answer<PosMessageBox>(question => question.DialogResult = DialogResult.No);
        ui.Click(light, "☾");
        Assert.Contains("Activar o modo escuro?", ui.Messages.Last());
        ui.Click(light, "TROCAR OPERADOR");
        Assert.True(light.LogoutRequested && light.IsDisposed);
        Assert.False(Theme.IsDark); // NÃO kept the light theme: nothing was saved

        // Persisting dark and then resetting only the runtime mode leaves dark as the saved
        // preference, so just Start's LoadPreference can make the next screen dark.
        Theme.SetRuntimeModeAndPersist(true);
        Theme.SetRuntimeMode(false);
        var dark = Start(ui);
        Assert.True(Theme.IsDark);
        // In dark mode the switch offers the way back, ☀.
        Assert.Equal("☀", PosUi.Find<Button>(dark, x => x.Text is "☀" or "☾").Text);
        var checkBoxColour = Color.Empty;
        var menus = BackOfficeErp.AnswerWhenReady<ProductMenuManagementForm>(ui, _ => true, form =>
        {
            // Applies the theme to the menus form directly, then records one check box's colour
            // before closing the form.
            Theme.Apply(form); // what the theme watcher does to each open form
            checkBoxColour = PosUi.Find<CheckBox>(form, x => x.Text == "Menu activo").ForeColor;
            form.Close();
        });
        ui.Click(dark, "MENUS");
        // MENUS opens the form modally, so the test waits for the handler's colour before
        // collecting its result.
        ui.Until(() => checkBoxColour != Color.Empty);
        menus();
        Assert.Equal(Theme.Text, checkBoxColour);

        ui.Click(dark, "SAIR");
        Assert.Equal("Deseja sair do POS Gourmet?", ui.Messages.Last().Split('\n').Last());
        // SAIR closes the main form without asking for a logout, unlike TROCAR OPERADOR.
        Assert.True(!dark.LogoutRequested && dark.IsDisposed);
    });
}
