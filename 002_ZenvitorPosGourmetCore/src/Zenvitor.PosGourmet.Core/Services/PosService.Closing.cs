/*
 * Covers the closing part of an account's life: sending unsent lines to kitchen display tickets,
 * moving tickets through their statuses, recording a co-payment participation and turning the
 * account into a closed sales document. All of it reads and changes the shared _state, and the
 * public entry points end with Save. CloseAccount and ValidateCloseAccount share
 * PrepareAccountClose, so a validation pass applies exactly the checks a real close does. That
 * includes marking zero-quantity lines as removed in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
    /// <summary>
    /// Treats a missing lock list as empty and ignores locks whose expiry has passed on local time.
    /// A live lock names the operator, or the workstation when no operator name is stored.
    /// </summary>
    private static void ValidateAccountNotReserved(PosState persisted, Guid accountId)
    {
        var lockState = (persisted.AccountOperationLocks ?? new List<AccountOperationLock>()).FirstOrDefault(value => value.AccountId == accountId && value.ExpiresAt > DateTime.Now);
        if (lockState is null) return;
        var owner = string.IsNullOrWhiteSpace(lockState.OperatorName) ? lockState.Workstation : lockState.OperatorName;
        throw new InvalidOperationException($"Conta em utilização noutro posto. Operador: {owner}.");
    }

    /// <summary>
    /// A null table, or the account's current table, returns before the permission check, so only a
    /// real move needs CanChangeTable. A blocked destination throws before TableId is assigned.
    /// </summary>
    private void ApplyStagedTable(Account account, int? tableId, bool ignoreErpTableLock = false)
    {
        if (tableId is null || tableId.Value == account.TableId) return;
        RequireDocumentPermission(account, x => x.CanChangeTable, "Não tem permissão para trocar a mesa desta conta.");
        var table = RequireTable(tableId.Value);
        if (table.IsBlocked) throw new InvalidOperationException("A mesa de destino está bloqueada.");
        account.TableId = table.Id;
    }

    /// <summary>
    /// The permission check runs before any field changes, so a refusal leaves the source open. The
    /// reason pads the number to four digits, for example 42 becomes "#0042". Nothing is saved
    /// here.
    /// </summary>
    private void CloseMergedAccount(Account source, Account destination)
    {
        RequireDocumentPermission(source, x => x.CanMergeAccounts, "Não tem permissão para juntar esta conta.");
        source.IsClosed = true;
        source.ClosedAt = DateTime.Now;
        source.ClosedReason = $"Juntada à conta #{destination.Number:0000}";
        source.MergedIntoAccountId = destination.Id;
    }

    /// <summary>
    /// The order of the checks decides the label. No right account means a table change. A closed
    /// side means a merge. No requested right account means a split. Moved lines mean an item
    /// transfer. Anything else falls back to a table change.
    /// </summary>
    private static string DescribeOperation(AccountTransferRequest request, Account left, Account? right, IReadOnlyCollection<AccountOperationLogLine> lines)
    {
        if (right is null) return "Troca de mesa";
        if (left.IsClosed || right.IsClosed) return "Junção de contas";
        if (request.RightAccountId is null) return "Divisão de conta";
        if (lines.Count > 0) return "Transferência de itens";
        return "Troca de mesa";
    }

    /// <summary>
    /// Stock is validated before any ticket is created. Only lines that are not removed, not sent
    /// and have a nonzero quantity are routed.
    /// </summary>
    public int SendOrder(Guid accountId)
    {
        var account = RequireOpenAccount(accountId); ValidateAccountStock(accountId, 0);
        var pending = account.Lines.Where(x => !x.IsRemoved && !x.IsSent && x.Quantity != 0).ToList();
        // Each line becomes one entry per distinct KDS slot when routing is explicit, otherwise
        // one entry for its trimmed, upper-cased destination ("GERAL" when blank). Grouping by
        // that key gives one ticket per destination. For example, slots 1, 1 and 2 give "KDS 1"
        // and "KDS 2", and " bar " gives "BAR".
        foreach (var g in pending.SelectMany(line => line.HasExplicitProductionRouting
            ? line.KdsMonitorSlots.Distinct().Select(slot => ($"KDS {slot}", line))
            : new[] { ((string.IsNullOrWhiteSpace(line.ProductionDestination) ? "GERAL" : line.ProductionDestination.Trim().ToUpperInvariant()), line) }).GroupBy(x => x.Item1))
        {
            _state.KdsTickets.Add(new KdsTicket { Number = _state.NextKdsTicketNumber++, AccountId = account.Id, TableId = account.TableId, Destination = g.Key, Items = g.Select(item => new KdsTicketItem { OrderLineId = item.Item2.Id, Description = item.Item2.Description, Quantity = item.Item2.Quantity, Notes = item.Item2.Notes, ModifiersSummary = string.Join(", ", item.Item2.Modifiers.Select(x => x.Description)) }).ToList() });
        }
        // Lines are flagged sent only after their tickets exist. The count returned is of lines,
        // not tickets.
        foreach (var line in pending) line.IsSent = true;
        Touch(account, true);
        return pending.Count;
    }

    public void AdvanceKdsTicket(Guid ticketId)
    {
        var ticket = _state.KdsTickets.FirstOrDefault(x => x.Id == ticketId) ?? throw new InvalidOperationException("Ticket KDS não encontrado.");
        // Moves one step along Pendente, Preparacao, Pronto, Entregue, Concluido. Any other status
        // stays as it is.
        ticket.Status = ticket.Status switch { KdsStatus.Pendente => KdsStatus.Preparacao, KdsStatus.Preparacao => KdsStatus.Pronto, KdsStatus.Pronto => KdsStatus.Entregue, KdsStatus.Entregue => KdsStatus.Concluido, _ => ticket.Status };
        // Items copy the new ticket status, except cancelled items, which keep Cancelado.
        foreach (var item in ticket.Items.Where(x => x.Status != KdsStatus.Cancelado)) item.Status = ticket.Status;
        ticket.UpdatedAt = DateTime.Now;
        Save();
    }

    /// <summary>
    /// All checks run in PrepareAccountClose before any customer or payment field is written, so a
    /// rejected close changes only the zero-quantity line flags.
    /// </summary>
    public CloseAccountResult CloseAccount(Guid accountId, CloseAccountRequest request)
    {
        var (account, type, payments) = PrepareAccountClose(accountId, request);
        account.CustomerName = string.IsNullOrWhiteSpace(request.CustomerName) ? "Consumidor final" : request.CustomerName.Trim();
        account.CustomerTaxId = PosCustomerDefaults.NormalizeTaxId(request.CustomerId, account.CustomerName, request.CustomerTaxId);
        account.CustomerTaxCountryCode = string.IsNullOrWhiteSpace(request.CustomerTaxCountryCode) ? "AO" : request.CustomerTaxCountryCode.Trim().ToUpperInvariant();
        account.CustomerPhone = request.CustomerPhone.Trim();
        account.SalesDocumentTypeId = type.Id;
        account.CustomerId = request.CustomerId;
        account.SalesDocumentAbbreviation = type.Abbreviation;
        account.SalesDocumentSaftSourceDocument = type.SaftSourceDocument;
        account.NonItemizedPrint = request.NonItemizedPrint;
        account.SendByWhatsApp = request.SendByWhatsApp;
        // The receipt option is kept only when the document type offers receipts.
        account.IssueReceiptAfterInvoice = type.ReceiptOptionAvailable && request.IssueReceiptAfterInvoice;
        account.HotelReservationRoomId = request.HotelReservationRoomId;
        account.HotelGuestId = request.HotelGuestId;
        account.HotelGuestName = request.HotelGuestName;
        account.HotelRoomNumber = request.HotelRoomNumber;
        account.Payments = payments;
        account.AmountReceived = request.Settlement.TotalReceived;
        account.ChangeGiven = request.Settlement.Change;
        account.IsClosed = true;
        // ??= keeps an earlier commit time on a repeated close. Types without a stock movement
        // clear the time instead.
        if (type.StockMovementId != 0) { account.StockCommittedAtUtc ??= DateTime.UtcNow; } else { account.StockCommittedAtUtc = null; }
        account.ClosedAt = DateTime.Now;
        account.UpdatedAt = DateTime.Now;
        Save();
        return new CloseAccountResult(account.ChangeGiven, account.AmountReceived, payments);
    }

    /// <summary>
    /// Runs the full close validation without writing or saving the account.
    /// </summary>
    public void ValidateCloseAccount(Guid accountId, CloseAccountRequest request)
    {
        PrepareAccountClose(accountId, request);
    }

    /// <summary>
    /// Passing null clears the participation. The amount is rounded first, so the range check
    /// (above zero, at most the account total) uses the rounded value.
    /// </summary>
    public void SetParticipation(Guid accountId, ParticipationAllocation? participation)
    {
        var account = RequireOpenAccount(accountId);
        if (participation is not null)
        {
            participation.Amount = Money.Round(participation.Amount);
            if (participation.EntityId <= 0 || string.IsNullOrWhiteSpace(participation.EntityName))
                throw new InvalidOperationException("Seleccione uma entidade de comparticipação válida.");
            if (participation.DocumentTypeId == 0)
                throw new InvalidOperationException("A entidade de comparticipação não possui documento associado.");
            if (participation.Amount <= 0 || participation.Amount > account.Total)
                throw new InvalidOperationException("O valor comparticipado deve ser maior que zero e não pode exceder o total da conta.");
        }
        account.Participation = participation;
        account.UpdatedAt = DateTime.Now;
        Save();
    }

    /// <summary>
    /// Checks run in order: lines, a positive total, the document type, stock policy (only when no
    /// ERP document exists), sign rules, customer identity, settlement total, then participation.
    /// The first failure throws.
    /// </summary>
    private (Account Account, SalesDocumentType Type, List<PaymentLine> Payments) PrepareAccountClose(Guid accountId, CloseAccountRequest request)
    {
        var account = RequireOpenAccount(accountId);
        NormalizeAndValidateLinesForClose(account);
        if (account.Total <= 0) throw new InvalidOperationException("A conta não tem linhas válidas.");
        var type = _state.SalesDocumentTypes.FirstOrDefault(x => x.Id == request.SalesDocumentTypeId) ?? throw new InvalidOperationException("Seleccione o tipo de documento.");
        if (account.ErpDocumentId <= 0) PosStockPolicy.Validate(_state, account, type, null);
        if (!type.AllowsNegativeTotal && account.Total <= 0) throw new InvalidOperationException("O total da conta não pode ser zero.");
        if (!type.AllowsNegativeQuantity && account.Lines.Any(x => !x.IsRemoved && !x.IsReversal && x.Quantity < 0)) throw new InvalidOperationException("Existe uma linha com quantidade negativa que não é um estorno válido.");
        // Financial documents that are not settled in the POS need a customer ID and tax number.
        if (type.IsFinancial && !type.RequiresSettlement && (request.CustomerId <= 0 || string.IsNullOrWhiteSpace(request.CustomerTaxId))) throw new InvalidOperationException("Este documento exige um cliente ERP identificado, com ID e NIF válidos.");
        // The settlement total is rounded before the comparison. A settlement built before the
        // account changed is therefore rejected.
        if (Money.Round(request.Settlement.DocumentTotal) != account.Total) throw new InvalidOperationException("O total da liquidação já não corresponde ao total da conta.");
        // With a participation, the type must handle participations and require payment. The
        // configured document must match, and exactly one participation payment must carry the
        // same entity and rounded amount.
        if (account.Participation is not null)
        {
            if (!type.HandlesParticipation) throw new InvalidOperationException("O documento seleccionado não está configurado para comparticipações.");
            if (!type.PaymentRequired) throw new InvalidOperationException("A comparticipação exige um documento com liquidação no POS.");
            if (account.Participation.Amount <= 0 || account.Participation.Amount > account.Total) throw new InvalidOperationException("O valor da comparticipação já não é válido para o total da conta.");
            if (account.Participation.DocumentTypeId != type.ParticipationDocumentTypeId) throw new InvalidOperationException("O documento associado à entidade não coincide com o documento de comparticipação configurado no documento da venda.");
            var participationPayments = request.Settlement.Payments.Where(line => line.IsParticipation).ToList();
            if (participationPayments.Count != 1 || participationPayments[0].ParticipationEntityId != account.Participation.EntityId || Money.Round(participationPayments[0].Amount) != account.Participation.Amount)
                throw new InvalidOperationException("A liquidação da comparticipação não corresponde à responsabilidade registada.");
        }
        else if (request.Settlement.Payments.Any(line => line.IsParticipation)) throw new InvalidOperationException("Existe uma liquidação de comparticipação sem entidade associada à conta.");
        // Payments are produced from the settlement only after every check has passed.
        return (account, type, request.Settlement.PrepareForPosting(type.PaymentRequired));
    }

    /// <summary>
    /// Every active reversal must point to a distinct original line that is sent, active, positive
    /// and not itself a reversal, with the exact negated quantity. For example, a sent line of 3
    /// accepts only one reversal of -3.
    /// </summary>
    private static void NormalizeAndValidateLinesForClose(Account account)
    {
        var reversalLines = account.Lines.Where(x => !x.IsRemoved && x.IsReversal).ToList();
        // Reversals are grouped by their target line, so two reversals of the same line stop the
        // close.
        if (reversalLines.GroupBy(x => x.ReversesLineId).Any(group => group.Count() > 1)) throw new InvalidOperationException("A conta contém estornos duplicados e deve ser revista antes do fecho.");
        foreach (var reversal in reversalLines)
        {
            var originalId = reversal.ReversesLineId ?? Guid.Empty;
            var original = account.Lines.FirstOrDefault(x => x.Id == originalId);
            if (original is null || original.IsRemoved || !original.IsSent || original.IsReversal || original.Quantity <= 0 || reversal.Quantity >= 0 || reversal.Quantity != -original.Quantity)
                throw new InvalidOperationException($"O estorno do artigo «{reversal.Description}» está inconsistente. A conta deve ser revista antes do fecho.");
        }
        // Active non-reversal lines with zero quantity are dropped from the document by marking
        // them removed.
        foreach (var line in account.Lines.Where(x => !x.IsRemoved && !x.IsReversal && x.Quantity == 0)) line.IsRemoved = true;
    }

    /// <summary>
    /// Uses the first configured document type, or adds a default one to the state when none
    /// exists. It builds a single cash payment for the received amount and returns the change from
    /// the full close.
    /// </summary>
    public decimal CloseAccount(Guid accountId, decimal amountReceived)
    {
        var account = RequireOpenAccount(accountId);
        var type = _state.SalesDocumentTypes.FirstOrDefault() ?? new SalesDocumentType { Id = 5, Abbreviation = "FR", Description = "Factura/Recibo", IsFinancial = true, RequiresSettlement = true };
        if (_state.SalesDocumentTypes.All(x => x.Id != type.Id)) _state.SalesDocumentTypes.Add(type);
        var settlement = new PaymentSettlement { DocumentTotal = account.Total };
        settlement.Add(new PaymentMethod { Id = 1, Type = "Numerário", LedgerCode = "NU", SupportsReceipts = true }, amountReceived);
        return CloseAccount(accountId, new CloseAccountRequest { SalesDocumentTypeId = type.Id, Settlement = settlement }).Change;
    }

    private DiningTable RequireTable(int id) => _state.Tables.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Mesa não encontrada.");
    /// <summary>
    /// Only a blocked table is refused. A missing table throws from RequireTable.
    /// </summary>
    private void ValidateTableForNewAccount(int tableId, bool ignoreErpTableLock = false) { if (RequireTable(tableId).IsBlocked) throw new InvalidOperationException("A mesa está bloqueada."); }
    /// <summary>
    /// GetAccount resolves the account, and closed accounts are rejected.
    /// </summary>
    private Account RequireOpenAccount(Guid id) { var account = GetAccount(id); if (account.IsClosed) throw new InvalidOperationException("A conta já está fechada."); return account; }
    /// <summary>
    /// Only unsent, non-reversal lines may have their quantity edited directly. A reversal must
    /// stay the exact negation of its original line.
    /// </summary>
    private static OrderLine RequireEditableLine(Account account, Guid lineId)
    {
        var line = account.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw new InvalidOperationException("Linha não encontrada.");
        if (line.IsSent) throw new InvalidOperationException("A quantidade de uma linha enviada não pode ser alterada diretamente.");
        if (line.IsReversal) throw new InvalidOperationException("A quantidade de um estorno é sempre a inversão exacta da linha enviada.");
        return line;
    }
}
