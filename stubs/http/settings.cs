// Stand-in for the company settings an ERP user enters for the POS's online services: points a company's settings
// (VB6 SaveSetting keys under HKCU\Software\VB and VBA Program Settings\ZenvitorERP - {id}, which Mono emulates in
// ~/.mono/registry) at the local HTTP stand-in (server.py). Compiled and run by start.sh:
//   mono settings.exe <company id> <stand-in address, e.g. http://127.0.0.1:8765/> <api key>
using System;
using Microsoft.Win32;

static class HttpStandInSettings
{
    const string Root = @"Software\VB and VBA Program Settings\ZenvitorERP - ";

    static int Main(string[] args)
    {
        if (args.Length != 3 || !Uri.IsWellFormedUriString(args[1], UriKind.Absolute))
        {
            Console.Error.WriteLine("usage: settings.exe <company id> <stand-in address> <api key>");
            return 2;
        }
        string company = Root + args[0] + "\\", url = args[1].TrimEnd('/') + "/", key = args[2];
        // card terminal middleware (AccessErpPosSettingsManager.ReadPaymentTerminal)
        Set(company + "PAYMENT_TERMINAL", "ENABLED", "1");
        Set(company + "PAYMENT_TERMINAL", "Provider", "Ingenico ECR");
        Set(company + "PAYMENT_TERMINAL", "BaseUrl", url);
        Set(company + "PAYMENT_TERMINAL", "ApiKey", key);
        Set(company + "PAYMENT_TERMINAL", "TerminalId", "ECR-0001");
        // online ordering (AccessErpPosSettingsManager.ReadOnlineOrdering)
        Set(company + "POS_ONLINE", "Enabled", "1");
        Set(company + "POS_ONLINE", "ApiBaseUrl", url + "pedidos/api/v1/");
        Set(company + "POS_ONLINE", "MenuBaseUrl", url + "pedidos/menu/");
        Set(company + "POS_ONLINE", "EmployeeMenuBaseUrl", url + "pedidos/pos-mini/");
        Set(company + "POS_ONLINE", "ApiKey", key);
        // WhatsApp gateway (ZenvitorWhatsAppService)
        Set(company + "WHATSAPP", "ApiUrl", url + "whatsapp/");
        Set(company + "WHATSAPP", "ApiKey", key);
        // tax-id lookup, VIES, loyalty points (AccessErpCustomerManager) and the portal link (PosPortalLinkClient)
        Set(company + "SERVICOS", "URL_NIF", url + "empresas/api/get-empresa/");
        Set(company + "SERVICOS", "URL_VIES", url + "vies/check-vat-number");
        Set(company + "SERVICOS", "URL_PONTOS", url + "pontos/cliente/");
        Set(company + "SERVICOS", "URL_PORTAL", url + "portal/api/");
        return 0;
    }

    // SaveSetting stores every value as a string (REG_SZ).
    static void Set(string section, string name, string value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(section))
            key.SetValue(name, value, RegistryValueKind.String);
    }
}
