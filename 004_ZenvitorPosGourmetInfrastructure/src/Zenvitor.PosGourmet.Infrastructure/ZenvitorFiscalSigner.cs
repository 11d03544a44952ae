/*
 * Produces and checks chained fiscal signatures. BuildSignatureInput joins a document's date,
 * entry time, number and total with semicolons. Sign and Verify append the previous hash and apply
 * RSA with SHA-1 to the UTF-8 bytes. The key is read from the static KeyFilePath on every call, so
 * KeyFilePath must be set for the company before signing, and all callers in the process share it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Assinatura fiscal encadeada dos documentos (RSA com SHA-1 sobre "data;data-hora;número;total;hash anterior").
/// A chave privada é lida do ficheiro indicado na configuração da empresa (PATHS\CHAVE_ASSINATURA, XML RSAKeyValue);
/// o projecto não inclui nenhuma chave.
/// </summary>
public static class ZenvitorFiscalSigner
{
    private static string _keyFilePath = string.Empty;

    public static string KeyFilePath
    {
        get => _keyFilePath;
        // Null is stored as empty, which LoadKey reports as not configured.
        set => _keyFilePath = value?.Trim() ?? string.Empty;
    }

    public static string BuildSignatureInput(DateTime documentDate, DateTime systemEntryDate, string documentNumber, decimal grossTotal)
        => string.Join(";",
            documentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            systemEntryDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            documentNumber.Trim(),
            Math.Round(grossTotal, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture));

    public static string Sign(string signatureInput, string previousHash, int documentNumber)
    {
        using var rsa = LoadKey();
        // A fresh key object is loaded from the file and disposed on each call.
        return Convert.ToBase64String(rsa.SignData(Message(signatureInput, previousHash, documentNumber), new SHA1CryptoServiceProvider()));
    }

    public static bool Verify(string signatureInput, string previousHash, int documentNumber, string signature)
    {
        using var rsa = LoadKey();
        try
        {
            return rsa.VerifyData(Message(signatureInput, previousHash, documentNumber), new SHA1CryptoServiceProvider(), Convert.FromBase64String(signature));
        }
        catch (FormatException)
        {
            // Only a malformed base64 signature becomes false; key-loading errors still throw.
            return false;
        }
    }

    // O primeiro documento de uma série não encadeia nenhum hash anterior.
    private static byte[] Message(string signatureInput, string previousHash, int documentNumber)
        => Encoding.UTF8.GetBytes(signatureInput + ";" + (documentNumber <= 1 ? string.Empty : previousHash?.Trim() ?? string.Empty));

    private static RSACryptoServiceProvider LoadKey()
    {
        if (string.IsNullOrWhiteSpace(_keyFilePath))
            throw new InvalidOperationException("A chave de assinatura fiscal da empresa não está configurada no Zenvitor ERP.");
        if (!File.Exists(_keyFilePath))
            throw new InvalidOperationException("O ficheiro da chave de assinatura fiscal não foi encontrado: " + _keyFilePath);
        // On an XML or cryptographic load error the provider is disposed and the error is wrapped;
        // on success the caller owns and disposes it.
        var rsa = new RSACryptoServiceProvider();
        try
        {
            rsa.FromXmlString(File.ReadAllText(_keyFilePath));
            // A file with only public values is rejected, because signing needs the private
            // exponent.
            if (rsa.PublicOnly) throw new InvalidOperationException("O ficheiro da chave de assinatura fiscal não contém a chave privada.");
            return rsa;
        }
        catch (Exception exception) when (exception is CryptographicException or System.Xml.XmlException)
        {
            rsa.Dispose();
            throw new InvalidOperationException("A chave de assinatura fiscal da empresa não é válida.", exception);
        }
    }
}
