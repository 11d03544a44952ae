/*
 * Starts the point-of-sale desktop app. It sets the process culture and theme, lets a setup helper
 * take over the run, then either runs a login loop against a configured ERP company or opens a
 * demo mode with seeded local data. Each successful login builds the repository, catalog and
 * permission readers and the ERP managers for the chosen company, checks fiscal emission
 * readiness, and runs the main window. A logout returns to the login form with the same company
 * preselected. A startup failure is logged; it ends the app if a saved POS company file exists,
 * and otherwise leads to demo mode with a warning.
 */
using System.Globalization;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread, so this attribute stays on
    /// Main.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Cultures returned by GetCultureInfo are read-only, so the pt-PT fallback is cloned
        // before its currency symbol is changed.
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo("pt-AO"); }
        catch (CultureNotFoundException) // Mono: sem pt-AO; pt-PT tem os mesmos separadores e datas, com o Kwanza.
        { culture = (CultureInfo)CultureInfo.GetCultureInfo("pt-PT").Clone(); culture.NumberFormat.CurrencySymbol = "Kz"; }
        // Setting the defaults before any form or worker exists gives threads that don't set their
        // own culture the same number and date formats, including startup work run inside
        // PosWaitOverlay.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        // Application and theme setup run before this method creates its first form, and the theme
        // preference is loaded before PrepareApplication.
        ApplicationConfiguration.Initialize();
        Theme.LoadPreference();
        Theme.PrepareApplication();

        // A true result means this process ran the setup helper, so the app ends without showing a
        // login.
        if (SyncCompanySetup.RunHelper(Environment.GetCommandLineArgs()))
        {
            return;
        }

        var demoMode = Environment.GetCommandLineArgs()
            .Any(x => x.Equals("--demo", StringComparison.OrdinalIgnoreCase));
        string? startupWarning = null;
        // An argument starting with --ui-test- ends the process with exit code 2 before any ERP or
        // form work. The check follows the --demo parse, so it applies in demo mode too.
        if (Environment.GetCommandLineArgs().Any(arg => arg.StartsWith("--ui-test-", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.ExitCode = 2;
            return;
        }
        if (!demoMode)
        {
            try
            {
                var savedCompany = ZenvitorErpConfiguration.ReadPosCompanyConfiguration();
                // A saved POS company selection wins; without one, the active ERP configuration is
                // used.
                var activeConfiguration = savedCompany is null
                    ? ZenvitorErpConfiguration.LoadActive()
                    : ZenvitorErpConfiguration.LoadConfigured(savedCompany);
                var companies = ZenvitorErpConfiguration.ReadConfiguredCompanies().ToList();
                // The active company is added if the configured list lacks it. For example,
                // configured A and B with active C gives A, B, C, sorted by name ignoring case and
                // then by Id when names match.
                if (companies.All(x => x.Id != activeConfiguration.CompanyId))
                {
                    companies.Add(new ZenvitorErpCompany(activeConfiguration.CompanyId, activeConfiguration.DisplayName));
                }
                companies = companies
                    .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.Id)
                    .ToList();
                var selectedCompanyId = activeConfiguration.CompanyId;


                // Each pass is one login session. The loop ends on a cancelled login or when the
                // main window closes without a logout request.
                while (true)
                {
                    using var loginForm = new LoginForm(companies, selectedCompanyId, "POS GOURMET");
                    // A cancelled login, or one that leaves the session or configuration unset,
                    // ends the app and does not fall back to demo mode.
                    if (loginForm.ShowDialog() != DialogResult.OK || loginForm.Session is null || loginForm.Configuration is null)
                    {
                        return;
                    }

                    var configuration = loginForm.Configuration;
                    var session = loginForm.Session;
                    // Keep the next login page on that same company.
                    selectedCompanyId = configuration.CompanyId;
                    // The bounds of the screen holding the login form are passed to setup and to
                    // the wait overlays, so they use that same monitor.
                    var screenBounds = Screen.FromRectangle(loginForm.Bounds).Bounds;
                    SyncCompanySetup.Ensure(configuration, screenBounds);
                    // The slow catalog and permission loading runs under a wait overlay. It
                    // returns a tuple so the objects built there can be used below.
                    var startupData = PosWaitOverlay.RunStartup(
                        screenBounds,
                        "A carregar artigos e dados da empresa…",
                        () =>
                        {
                            var companyRepository = new JsonPosRepository(
                                JsonPosRepository.ResolveCompanyPath(configuration.CompanyId));
                            var catalogReader = new AccessErpCatalogReader(configuration, session, true);
                            var posPermissionReader = new AccessErpPosPermissionReader(configuration);
                            var posService = new PosService(
                                new ErpCatalogOverlayRepository(companyRepository, catalogReader));
                            return (companyRepository, catalogReader, posService, posPermissionReader, posPermissions: posPermissionReader.Read(session));
                        });
                    var repository = startupData.companyRepository;
                    var operationsManager = new AccessErpOperationsManager(configuration);
                    // The catalog reader is disposed when this pass ends, after the main window
                    // closes, so each login gets a fresh reader.
                    using var catalogReader = startupData.catalogReader;
                    var posService = startupData.posService;
                    var posPermissionReader = startupData.posPermissionReader;
                    var posPermissions = startupData.posPermissions;
                    var reportReader = new AccessErpReportReader(configuration);
                    var manager = new AccessErpProductManager(configuration);
                    var posSettingsManager = new AccessErpPosSettingsManager(configuration);
                    var onlineOrderManager = new OnlineOrderManager(
                        configuration,
                        posSettingsManager.Read().OnlineOrdering);
                    // Menus are stored in a ZenvitorPOS-Menus folder beside the ERP database file
                    // and keyed by the online manager's operational company id.
                    var productMenuStore = new ProductMenuStore(
                        Path.Combine(
                            Path.GetDirectoryName(Path.GetFullPath(configuration.DatabasePath))!,
                            "ZenvitorPOS-Menus"),
                        onlineOrderManager.OperationalCompanyId);
                    // The menu store and the catalog reader's ReadMenuProducts are attached to the
                    // online order manager after it is built.
                    onlineOrderManager.Menus = productMenuStore;
                    onlineOrderManager.MenuCatalogSource = catalogReader.ReadMenuProducts;
                    var onlineOrderStockReader = new AccessErpOnlineOrderStockReader(configuration);
                    var kdsDatabasePath = LegacyKdsRepository.ResolveDatabasePath(configuration);
                    // The reservations live in the KDS database: create its tables here too, not only at the KDS program's start.
                    try { new LegacyKdsRepository(kdsDatabasePath).EnsureDatabase(LegacyKdsRepository.ResolveOperationalCompanyKey(configuration)); }
                    catch (Exception exception) { AppDiagnostics.Log(exception, "Base KDS das reservas"); }
                    var tableReservationManager = new AccessTableReservationManager(
                        configuration,
                        kdsDatabasePath);
                    var consumoDocumentType = posPermissionReader.ReadDocumentTypeCode(-102);
                    var customerManager = new AccessErpCustomerManager(configuration);
                    var whatsAppService = new ZenvitorWhatsAppService(configuration);
                    var creditNoteManager = new AccessErpCreditNoteManager(configuration);
                    var documentOperationsManager = new AccessErpDocumentOperationsManager(configuration);
                    var hotelReader = new AccessErpHotelReader(configuration);
                    var fiscalDocumentWriter = new AccessErpFiscalDocumentWriter(configuration);
                    // Registers this workstation's license, then checks fiscal readiness. The
                    // overlay's result is discarded, so only an exception can stop startup here,
                    // and it goes to the outer catch.
                    PosWaitOverlay.RunStartup(screenBounds, "A validar a emissão fiscal do ERP…", () =>
                    {
                        new AccessErpLicenseValidator(configuration)
                            .EnsureCurrentWorkstationRegistered();
                        return fiscalDocumentWriter.ValidateReadiness();
                    });
                    var customerDisplaySettingsManager = new CustomerDisplaySettingsManager(configuration.CompanyId);
                    // The main window is disposed when the pass ends, so a logout followed by a
                    // new login builds a new one.
                    using var form = new MainForm(
                        posService,
                        repository.FilePath,
                        $"ERP  •  {configuration.DisplayName.ToUpperInvariant()}",
                        session,
                        reportReader,
                        manager,
                        catalogReader,
                        operationsManager,
                        posSettingsManager,
                        customerManager,
                        whatsAppService,
                        creditNoteManager,
                        hotelReader,
                        customerDisplaySettingsManager,
                        fiscalDocumentWriter,
                        documentOperationsManager,
                        posPermissionReader,
                        posPermissions,
                        onlineOrderManager,
                        consumoDocumentType,
                        tableReservationManager,
                        onlineOrderStockReader,
                        configuration.CompanyId,
                        productMenuStore);

                    Application.Run(form);
                    // LogoutRequested sends control back to the login form. Closing the window any
                    // other way ends the app.
                    if (!form.LogoutRequested)
                    {
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                // This catch also covers a failure that happens after an earlier session and
                // logout. The returned log path may be blank, so it is tested before being shown.
                var technicalLogPath = AppDiagnostics.Log(exception, "Arranque da empresa configurada no POS");

                // When the POS company configuration file exists, the error is shown and the app
                // ends instead of falling back to demo mode.
                if (File.Exists(ZenvitorErpConfiguration.PosCompanyConfigurationPath))
                {
                    var logSuffix = string.IsNullOrWhiteSpace(technicalLogPath)
                        ? string.Empty
                        : $"\n\nDetalhes técnicos: {technicalLogPath}";
                    PosMessageBox.Show(
                        $"Não foi possível iniciar os dados da empresa seleccionada.\n\n{exception.Message}{logSuffix}",
                        "Configuração da empresa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Without that file, the warning is kept and control falls through to demo mode,
                // where it is shown before the main window.
                startupWarning = "Não foi possível carregar o catálogo do Zenvitor ERP. "
                               + "O POS iniciou no modo de demonstração.\n\n"
                               + exception.Message
                               + (string.IsNullOrWhiteSpace(technicalLogPath)
                                   ? string.Empty
                                   : $"\n\nDetalhes técnicos: {technicalLogPath}");
            }
        }

        // Demo mode is reached through --demo, or after a failed ERP startup with no saved POS
        // company file. Its repository is seeded with demo data.
        var demoRepository = new JsonPosRepository(seedDemoData: true);
        if (!string.IsNullOrWhiteSpace(startupWarning))
        {
            PosMessageBox.Show(
                startupWarning,
                "POS Gourmet",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        var demoSession = new ErpUserSession(0, "DEMO", "Utilizador de demonstração", 3, 0, "Administrador",
            1, 0, "");
        // The demo main window uses the short constructor with only the service, file path, title
        // and session, so none of the ERP managers are built.
        Application.Run(new MainForm(
            new PosService(demoRepository),
            demoRepository.FilePath,
            "MODO DEMONSTRAÇÃO",
            demoSession));
    }
}
