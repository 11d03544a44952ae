/*
 * Tests that drive login against a sample ERP database from ErpDatabase. One test runs the real
 * LoginForm through FormDriver: it finds operators by search and touch and types a PIN. It then
 * builds the catalogue, permission and licence readers from the form's configuration and session.
 * The other tests drive OperatorLoginController directly, covering the lockout after wrong PINs
 * and the forced password change. Dispose deletes the company's registry key, the store file from
 * OperatorLoginStore.PathFor, the temp folder and the database.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Erp;
using Zenvitor.PosGourmet.Tests.Payment;
using Zenvitor.PosGourmet.Tests.Support;
using Zenvitor.PosGourmet.WinForms;

namespace Zenvitor.PosGourmet.Tests.Login;

/// <summary>
/// The start against the ERP: the sample company's operators log in (LoginForm, OperatorLoginController,
/// AccessErpUserAuthenticator) and the main screen's data is built from its database as Program.cs builds it.
/// </summary>
public sealed class LoginTests : IDisposable
{
    /// <summary>
    /// The registry key below ends with this same id, so the two must change together.
    /// </summary>
    private const int CompanyId = 990_606;
    private const string CompanyKey = @"Software\VB and VBA Program Settings\ZenvitorERP - 990606";
    private readonly ErpDatabase _erp = new(sampleCompany: true);
    private readonly TempFolder _folder = new();

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(CompanyKey, throwOnMissingSubKey: false);
        // Also removes the login store file the form uses for this company under "POS GOURMET".
        File.Delete(OperatorLoginStore.PathFor(CompanyId, "POS GOURMET"));
        _folder.Dispose();
        _erp.Dispose();
    }

    [Fact]
    public void The_right_PIN_opens_the_main_screen_on_the_ERP_rooms_tables_products_and_permissions() => FormDriver.Run(ui =>
    {
        // The PATHS key tells the form where the database and the images are.
        using (var paths = Registry.CurrentUser.CreateSubKey(CompanyKey + @"\PATHS")) // as stubs/erp/setup.sh writes them
        {
            paths.SetValue("BD", _erp.DatabasePath);
            paths.SetValue("IMAGENS", _erp.File("Imagens"));
        }
        using var login = new LoginForm(new[] { new ZenvitorErpCompany(CompanyId, "Restaurante de Teste") }, CompanyId);
        login.Show();
        // Waits until the cards of the five POS operators have been drawn.
        ui.Until(() => All(login).OfType<PosLoginUserCard>().Count() == 5, "the sample company's POS operators");
        // When the virtual keyboard opens, the handler types "joao" and confirms.
        ui.On<VirtualKeyboardForm>(keyboard => { foreach (var key in "joao") FormDriver.Click(keyboard, key.ToString()); FormDriver.Click(keyboard, "CONFIRMAR"); });
        FormDriver.Click(login, "Outros");
        var search = FormDriver.Find<TextBox>(login, x => x.AccessibleName == "Pesquisar operador");
        // The hint label's protected OnClick is invoked to open the keyboard, and the search for
        // "joao" then leaves only the JOAO card.
        Invoke(search.Controls.OfType<Label>().Single(), "OnClick", EventArgs.Empty); // a touch on the empty box lands on its hint
        Assert.Equal("JOAO", All(login).OfType<PosLoginUserCard>().Single().User.LoginName);
        FormDriver.Click(login, "Recentes");

        var admin = All(login).OfType<PosLoginUserCard>().Single(x => x.User.LoginName == "ADMIN");
        // Touching the ADMIN card brings up the PIN pad.
        Invoke(admin, "OnClick", EventArgs.Empty);
        var pad = FormDriver.Find<OperatorPinPad>(login, _ => true);
        foreach (var digit in "1234") FormDriver.Click(pad, digit.ToString());
        // ProcessDialogKey returns true, so the pad handles Enter itself. After that the login
        // completes with the four digits typed.
        Assert.True((bool)Invoke(FormDriver.Find<Button>(pad, x => x.Text == "1"), "ProcessDialogKey", Keys.Enter)); // Enter on a key
        ui.Until(() => login.Session is not null, "the login");

        var (configuration, session) = (login.Configuration!, login.Session!);
        Assert.Equal((DialogResult.OK, _erp.DatabasePath), (login.DialogResult, configuration.DatabasePath));
        Assert.Equal((1, 3, "Administração"), (session.Id, session.Level, session.ProfileName));
        using var catalogReader = new AccessErpCatalogReader(configuration, session, true);
        var posService = new PosService(new ErpCatalogOverlayRepository(new JsonPosRepository(_folder.File("empresa.json")), catalogReader));
        var permissions = new AccessErpPosPermissionReader(configuration).Read(session);
        // Registers this workstation. The last assert finds it in LICENCA_POSTOS under the legacy
        // workstation name.
        new AccessErpLicenseValidator(configuration).EnsureCurrentWorkstationRegistered();

        Assert.Equal(new[] { "Esplanada", "Sala Principal" }, posService.Rooms.Select(x => x.Name));
        // The two rooms have 4 and 6 tables, in the same order as the names above.
        Assert.Equal(new[] { 4, 6 }, posService.Rooms.Select(x => posService.GetTables(x.Id).Count));
        Assert.Equal(13, posService.Products.Count);
        Assert.Equal(9_690m, posService.Products.Single(x => x.Code == "PRA003").GrossPrice);
        Assert.Equal(new[] { "PC", "FT", "FR" }, posService.SalesDocumentTypes.Select(x => x.Abbreviation));
        Assert.True(permissions.CanOpenShift && permissions.CanCloseShift);
        Assert.Equal(PosWorkstationIdentity.LegacyWorkstation, _erp.Scalar("SELECT POSTO FROM LICENCA_POSTOS"));
    });

    [Fact]
    public async Task A_wrong_PIN_is_refused_and_the_fifth_makes_the_operator_wait()
    {
        var audit = new List<OperatorLoginAudit>();
        // Picks operator JOAO. The audit records this operator as id 3.
        var controller = Controller(new AccessErpUserAuthenticator(_erp.Configuration), "JOAO", audit);

        for (var attempt = 0; attempt < 5; attempt++)
        {
            foreach (var digit in "9999") controller.AddDigit(digit);
            var refused = await controller.SubmitPinAsync();
            Assert.Equal((OperatorLoginStatus.Denied, (ErpUserSession?)null, "PIN incorreto."), (refused.Status, refused.Session, controller.Message));
        }
        // After the fifth refusal the pad accepts no more digits, and even a password attempt
        // comes back Throttled with a 30 s wait.
        Assert.False(controller.AddDigit('1'));
        Assert.Equal(OperatorLoginStatus.Throttled, (await controller.SubmitPasswordAsync("1111")).Status);
        Assert.Equal("Aguarde 30 s e tente novamente.", controller.Message);
        // Only the five denials are audited; the throttled attempt adds no entry.
        Assert.Equal(Enumerable.Repeat((3, OperatorLoginStatus.Denied), 5), audit.Select(x => (x.OperatorId, x.Status)));
    }

    [Theory]
    [InlineData("ANA", "0000", ErpInitialPasswordReason.OriginalPassword)]
    [InlineData("PEDRO", "", ErpInitialPasswordReason.EmptyPassword)]
    public async Task A_required_password_change_goes_through_the_change_password_dialog(string user, string credential, ErpInitialPasswordReason reason)
    {
        var authenticator = new AccessErpUserAuthenticator(_erp.Configuration);
        var controller = Controller(authenticator, user);
        var required = await controller.SubmitPasswordAsync(credential);
        // ANA still has her original password and PEDRO has an empty one. Both come back as
        // PasswordChangeRequired, carrying the reason and the credential they typed.
        Assert.Equal((OperatorLoginStatus.PasswordChangeRequired, reason, credential), (required.Status, required.InitialReason, required.InitialCredential));

        FormDriver.Run(ui =>
        {
            using var dialog = new ChangePasswordDialog(authenticator, controller.Selected!, required.InitialReason, required.InitialCredential);
            dialog.Show();
            var boxes = All(dialog).OfType<TextBox>().ToList();
            Assert.Equal(2, boxes.Count); // new and confirmation: no current password asked
            boxes.ForEach(x => x.Text = "4321");
            FormDriver.Click(dialog, "DEFINIR PALAVRA-PASSE");
            // The success text is the only message shown.
            Assert.Equal((DialogResult.OK, "Palavra-passe alterada com sucesso."), (dialog.DialogResult, Assert.Single(ui.Messages)));
        });

        controller.Select(controller.Selected!);
        // The new password 4321 then works as a PIN.
        foreach (var digit in "4321") controller.AddDigit(digit);
        Assert.Equal(OperatorLoginStatus.Authenticated, (await controller.SubmitPinAsync()).Status);
    }

    private OperatorLoginController Controller(AccessErpUserAuthenticator authenticator, string user, List<OperatorLoginAudit>? audit = null)
    {
        // The store lives in the test's temp folder. Audit entries are collected only when a list
        // is given.
        var controller = new OperatorLoginController(authenticator, new OperatorLoginStore(_folder.File("login.json")), 1, audit is null ? null : audit.Add);
        controller.Select(authenticator.ReadPosUsers().Single(x => x.LoginName == user));
        return controller;
    }

    /// <summary>
    /// Uses reflection to reach Control's non-public methods by name and argument type. This lets a
    /// test click a label or send Enter the way the form itself would receive them.
    /// </summary>
    private static object Invoke(Control control, string method, object argument)
        => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { argument.GetType() }, null)!
            .Invoke(control, new[] { argument });

    /// <summary>
    /// Flattens the control tree depth first, with each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
