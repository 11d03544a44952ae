/*
 * Describes the card payment terminal and picks its implementation. PaymentTerminalSetting holds
 * connection details and the ledger codes of the payment methods routed to the terminal. The
 * factory returns null when the terminal is disabled, the simulator when the provider is
 * "Simulador", and otherwise the configured terminal class. The simulator is driven by polling: a
 * payment starts as Processing, turns Approved once two seconds have passed, and stays Cancelled
 * once cancelled.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Text.Json.Serialization;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class PaymentTerminalSetting
{
    public bool Enabled { get; set; }
    public string Provider { get; set; } = "Ingenico ECR";
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string SalePath { get; set; } = "/api/payments";
    public string StatusPath { get; set; } = "/api/payments/{id}";
    public string CancelPath { get; set; } = "/api/payments/{id}/cancel";
    public string HealthPath { get; set; } = "/health";
    /// <summary>
    /// Codes may be separated by commas, semicolons or spaces; "MB; VISA" yields MB and VISA.
    /// </summary>
    public string PaymentLedgerCodes { get; set; } = "MB";
    public int TimeoutSeconds { get; set; } = 120;
    public int PollIntervalMilliseconds { get; set; } = 1000;

    /// <summary>
    /// Matching ignores case; an empty or separator-only list matches no method.
    /// </summary>
    public bool Matches(PaymentMethod method) =>
        PaymentLedgerCodes.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Trim()).Where(entry => entry.Length > 0)
            .Any(code => code.Equals(method.LedgerCode, StringComparison.OrdinalIgnoreCase));
}

public sealed record TerminalPaymentResult(
    string TransactionId,
    TerminalPaymentStatus Status,
    string Message,
    string ApprovalCode = "",
    string ProviderReference = "");

public static class PaymentTerminalFactory
{
    /// <summary>
    /// The provider name is compared ignoring case, and any other name, including the default, gets
    /// the non-simulated implementation.
    /// </summary>
    public static IPaymentTerminal? Create(PaymentTerminalSetting setting)
        => !setting.Enabled
            ? null
            : setting.Provider.Equals("Simulador", StringComparison.OrdinalIgnoreCase)
                ? new SimulatedPaymentTerminal()
                : new IngenicoEcrPaymentTerminal(setting);
}

public sealed class SimulatedPaymentTerminal : IPaymentTerminal
{
    /// <summary>
    /// Holds each transaction's start time and cancelled flag; the concurrent dictionary lets polls
    /// and cancels touch it from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime StartedUtc, bool Cancelled)> _transactions = new();
    public string ProviderName => "Simulador";
    public void Dispose() { }
    public Task TestConnectionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// The amount and reference are ignored; only a fresh id and the start time are kept.
    /// </summary>
    public Task<TerminalPaymentResult> StartPaymentAsync(decimal amount, string reference, CancellationToken cancellationToken = default)
    {
        string id = Guid.NewGuid().ToString("N");
        _transactions[id] = (DateTime.UtcNow, false);
        return Task.FromResult(new TerminalPaymentResult(id, TerminalPaymentStatus.Processing, "Pagamento apresentado no terminal."));
    }
    public Task<TerminalPaymentResult> GetPaymentAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        // An unknown id reports Failed, and the cancelled flag is checked before elapsed time, so
        // a cancelled payment never turns Approved.
        if (!_transactions.TryGetValue(transactionId, out var data)) return Task.FromResult(new TerminalPaymentResult(transactionId, TerminalPaymentStatus.Failed, "Transacção não encontrada."));
        if (data.Cancelled) return Task.FromResult(new TerminalPaymentResult(transactionId, TerminalPaymentStatus.Cancelled, "Pagamento cancelado."));
        return Task.FromResult(DateTime.UtcNow - data.StartedUtc >= TimeSpan.FromSeconds(2)
            ? new TerminalPaymentResult(transactionId, TerminalPaymentStatus.Approved, "Pagamento aprovado.", "SIM-OK")
            : new TerminalPaymentResult(transactionId, TerminalPaymentStatus.Processing, "A aguardar confirmação no terminal."));
    }
    public Task<TerminalPaymentResult> CancelPaymentAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        // Cancelling an unknown id records nothing, yet it still reports Cancelled.
        if (_transactions.TryGetValue(transactionId, out var data)) _transactions[transactionId] = (data.StartedUtc, true);
        return Task.FromResult(new TerminalPaymentResult(transactionId, TerminalPaymentStatus.Cancelled, "Pagamento cancelado no terminal."));
    }
}
