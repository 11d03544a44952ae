// Stand-in for the Zenvitor ERP's own set-up of a company: writes the company's configuration where the ERP keeps it
// (VB6 SaveSetting keys under HKCU\Software\VB and VBA Program Settings, which Mono emulates in ~/.mono/registry)
// and, when the company has none yet, generates its fiscal signing key (RSA 1024, XML) as an ERP install holds its own.
// Compiled and run by setup.sh: mono registry.exe <company id> <company name> <database> <images folder> <key file> <warehouse>
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

static class ErpCompanyRegistry
{
    const string Root = @"Software\VB and VBA Program Settings\";

    static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: registry.exe <company id> <company name> <database> <images folder> <key file> <warehouse>");
            return 2;
        }
        string id = args[0], name = args[1], database = args[2], images = args[3], keyFile = args[4], warehouse = args[5];
        if (!File.Exists(keyFile))
        {
            using (var rsa = new RSACryptoServiceProvider(1024))
                File.WriteAllText(keyFile, rsa.ToXmlString(true));
        }
        Set("ZenvitorERP\\CONFIG", "EMPRESA", id);
        var company = "ZenvitorERP - " + id + "\\";
        Set(company + "CONFIG", "NOME", name);
        Set(company + "PATHS", "BD", database);
        Set(company + "PATHS", "IMAGENS", images);
        Set(company + "PATHS", "CHAVE_ASSINATURA", keyFile);
        Set(company + "POS", "ARMAZEM", warehouse);
        Set(company + "POS", "DOCUMENTO", "5");
        Set(company + "POS", "DOCNOTACREDITO", "-11");
        Set(company + "POS", "DOCDEVOLUCAO", "55");
        Set(company + "POS", "DOCRECIBO", "-5");
        return 0;
    }

    // SaveSetting stores every value as a string (REG_SZ).
    static void Set(string section, string name, string value)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Root + section))
            key.SetValue(name, value, RegistryValueKind.String);
    }
}
