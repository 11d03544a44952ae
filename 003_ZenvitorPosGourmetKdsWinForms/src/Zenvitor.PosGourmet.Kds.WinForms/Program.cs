/*
 * Entry point of the KDS program. It reads the company list once and then loops: it shows the
 * company chooser, opens that company's KDS database and runs the KDS form. The loop repeats only
 * when the form reports that a company change was requested; cancelling the chooser or closing the
 * form otherwise ends the program.
 */
namespace Zenvitor.PosGourmet.Kds.WinForms;

using System.Windows.Forms;
using Zenvitor.PosGourmet.Infrastructure;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        List<ZenvitorErpCompany> companies;
        int? selectedCompanyId;
        try
        {
            // A saved POS company configuration takes precedence; without one, the active ERP
            // configuration is used.
            var savedCompany = ZenvitorErpConfiguration.ReadPosCompanyConfiguration();
            var activeConfiguration = savedCompany is null
                ? ZenvitorErpConfiguration.LoadActive()
                : ZenvitorErpConfiguration.LoadConfigured(savedCompany);
            companies = ZenvitorErpConfiguration.ReadConfiguredCompanies().ToList();
            // Adds the active company when it is missing, so the chooser can preselect it.
            if (companies.All(x => x.Id != activeConfiguration.CompanyId))
                companies.Add(new ZenvitorErpCompany(activeConfiguration.CompanyId, activeConfiguration.CompanyName));
            // Sorted by name in the current culture, ignoring case, with the id as tie-breaker.
            companies = companies.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Id).ToList();
            selectedCompanyId = activeConfiguration.CompanyId;
        }
        catch (Exception exception)
        {
            // Any failure while reading ends the program before a window opens.
            MessageBox.Show("Não foi possível ler as empresas do Zenvitor ERP.\n\n" + exception.Message, "Zenvitor KDS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        while (true)
        {
            // A new chooser is created and disposed on every pass.
            using var selection = new CompanySelectionForm(companies, selectedCompanyId);
            if (selection.ShowDialog() != DialogResult.OK || selection.SelectedCompany is not { } company)
                return;
            selectedCompanyId = company.Id;
            KdsForm form;
            try
            {
                // A failure here shows an error and returns to the chooser instead of exiting.
                var configuration = ZenvitorErpConfiguration.LoadConfigured(company);
                var repository = new LegacyKdsRepository(LegacyKdsRepository.ResolveDatabasePath(configuration));
                var created = repository.EnsureDatabase(LegacyKdsRepository.ResolveOperationalCompanyKey(configuration));
                form = new KdsForm(repository, company.Id, configuration.CompanyName, created);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Não foi possível abrir a base KDS da empresa.\n\n" + exception.Message, "Zenvitor KDS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                continue;
            }
            // Application.Run blocks until the KDS form closes.
            using (form)
                Application.Run(form);
            if (!form.ChangeCompanyRequested)
                return;
        }
    }
}
