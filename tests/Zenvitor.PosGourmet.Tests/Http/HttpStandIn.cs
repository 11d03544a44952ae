using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Zenvitor.PosGourmet.Tests.Http;

/// <summary>
/// stubs/http/server.py on a free port of 127.0.0.1 for the tests of the "HTTP stand-in" collection, stopped after;
/// and a company no one else uses whose settings (SERVICOS, WHATSAPP in Mono's registry) point at it, removed after.
/// </summary>
public sealed class HttpStandIn : IDisposable
{
    public const string ApiKey = "chave-dos-testes";
    public const int CompanyId = 990_417;
    /// <summary>
    /// The key path embeds CompanyId's digits and must stay in step with it.
    /// </summary>
    private const string CompanyKey = @"Software\VB and VBA Program Settings\ZenvitorERP - 990417";
    private readonly Process _server;

    public HttpStandIn()
    {
        // Port 0 lets the server take a free port and print its address as the first stdout line.
        // stderr is drained so a full pipe cannot stall it.
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Script()}\" --port 0 --api-key {ApiKey} --quiet")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        _server.BeginErrorReadLine();
        var address = _server.StandardOutput.ReadLineAsync();
        if (!address.Wait(TimeSpan.FromSeconds(15)) || address.Result is null)
        {
            // xUnit does not dispose a fixture whose constructor throws, so the process and
            // registry are cleaned here.
            Dispose();
            throw new InvalidOperationException("stubs/http/server.py did not start.");
        }
        Address = new Uri(address.Result);
        using (var services = Registry.CurrentUser.CreateSubKey(CompanyKey + @"\SERVICOS"))
        {
            services.SetValue("URL_NIF", Url("empresas/api/get-empresa/"));
            services.SetValue("URL_VIES", Url("vies/check-vat-number"));
            services.SetValue("URL_PONTOS", Url("pontos/cliente/"));
            services.SetValue("URL_PORTAL", Url("portal/api/"));
        }
        using (var whatsApp = Registry.CurrentUser.CreateSubKey(CompanyKey + @"\WHATSAPP"))
        {
            whatsApp.SetValue("ApiUrl", Url("whatsapp/"));
            whatsApp.SetValue("ApiKey", ApiKey);
        }
    }

    public Uri Address { get; }

    /// <summary>What a check looks at on the stand-in itself (a path under its address, or a whole URL).</summary>
    public async Task<string> Get(string url)
    {
        using var client = new System.Net.WebClient { Encoding = System.Text.Encoding.UTF8 };
        // Requests use the same bearer key the server was started with.
        client.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + ApiKey;
        return await client.DownloadStringTaskAsync(new Uri(Address, url));
    }

    public string Url(string path) => new Uri(Address, path).AbsoluteUri;

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _server.Kill(); _server.WaitForExit(5_000); } catch (InvalidOperationException) { }
        _server.Dispose();
        // A missing key is tolerated because Dispose can run from the constructor before any key
        // exists.
        Registry.CurrentUser.DeleteSubKeyTree(CompanyKey, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// CallerFilePath gives this source file's path at build time. The three ".." climb from Http
    /// to the repository root, independent of the output folder.
    /// </summary>
    private static string Script([CallerFilePath] string source = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "http", "server.py"));
}

[CollectionDefinition("HTTP stand-in")]
public sealed class HttpStandInCollection : ICollectionFixture<HttpStandIn>;
