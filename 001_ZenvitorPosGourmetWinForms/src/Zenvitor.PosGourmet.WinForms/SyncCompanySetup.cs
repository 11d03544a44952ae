using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

/// <summary>
/// Dados operacionais (contas) partilhados entre postos por empresa:
/// RunHelper grava a pasta partilhada de uma empresa a partir da linha de comandos
/// (<c>--sync-company-setup &lt;empresa&gt; [pasta]</c>; sem pasta as contas ficam locais);
/// Ensure confirma, antes de abrir a empresa, que a pasta partilhada configurada está acessível,
/// para que o posto não trabalhe numa cópia separada das contas.
/// </summary>
internal static class SyncCompanySetup
{
    private const string HelperArgument = "--sync-company-setup";

    public static bool RunHelper(string[] args)
    {
        var index = Array.FindIndex(args, arg => arg.Equals(HelperArgument, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        try
        {
            if (index + 1 >= args.Length || !int.TryParse(args[index + 1], out var companyId))
                throw new ArgumentException($"Indique a empresa: {HelperArgument} <empresa> [pasta partilhada]");
            var sharedRoot = index + 2 < args.Length ? args[index + 2] : string.Empty;
            SharedOperationalDataSettingsStore.Save(companyId, !string.IsNullOrWhiteSpace(sharedRoot), sharedRoot);
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            Environment.ExitCode = 1;
            AppDiagnostics.Log(exception, "Configuração das contas partilhadas");
            PosMessageBox.Show(exception.Message, "Contas partilhadas", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return true;
    }

    public static void Ensure(ZenvitorErpConfiguration configuration, Rectangle screenBounds)
    {
        if (!JsonPosRepository.IsSharedOperationalPathConfigured(configuration.CompanyId)) return;
        var folder = Path.GetDirectoryName(JsonPosRepository.ResolveCompanyPath(configuration.CompanyId))!;
        var reachable = PosWaitOverlay.RunStartup(screenBounds, "A ligar à pasta partilhada das contas…", () => Directory.Exists(folder));
        if (!reachable)
            throw new DirectoryNotFoundException(
                $"A pasta partilhada das contas da empresa {configuration.DisplayName} não está acessível:\n{folder}\n\n"
                + "Verifique a ligação à rede deste posto antes de continuar.");
    }
}
