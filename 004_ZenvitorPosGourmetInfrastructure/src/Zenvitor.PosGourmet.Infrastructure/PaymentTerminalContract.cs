/*
 * Drives a card terminal asynchronously: test, start, query and cancel, each cancellable. Query
 * and cancel take a transaction id string, and the owner must dispose the terminal.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

public interface IPaymentTerminal : IDisposable
{
    string ProviderName { get; }

    Task TestConnectionAsync(CancellationToken cancellationToken = default);

    Task<TerminalPaymentResult> StartPaymentAsync(decimal amount, string reference, CancellationToken cancellationToken = default);

    Task<TerminalPaymentResult> GetPaymentAsync(string transactionId, CancellationToken cancellationToken = default);

    Task<TerminalPaymentResult> CancelPaymentAsync(string transactionId, CancellationToken cancellationToken = default);
}
