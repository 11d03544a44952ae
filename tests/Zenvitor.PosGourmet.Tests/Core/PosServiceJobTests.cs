using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;
using Zenvitor.PosGourmet.Tests.Support;

namespace Zenvitor.PosGourmet.Tests.Core;

/// <summary>PosService's jobs as the POS runs them in demo mode: over JsonPosRepository and its demo data.</summary>
public sealed class PosServiceJobTests : IDisposable
{
    /// <summary>
    /// Product ids in the demo data: water is 700 and coffee 900 a unit, as the totals below show.
    /// </summary>
    private const int Coffee = 1, Water = 2;
    private readonly TempFolder _folder = new();
    private readonly PosService _service;

    public PosServiceJobTests() => _service = new PosService(new JsonPosRepository(_folder.File("pos.json")));

    public void Dispose() => _folder.Dispose();

    private static PaymentSettlement Cash(decimal total, decimal received)
    {
        var settlement = new PaymentSettlement { DocumentTotal = total };
        settlement.Add(new PaymentMethod { Id = 1, Type = "Numerário", LedgerCode = "NU" }, received);
        return settlement;
    }

    [Fact]
    public void Closing_refuses_a_settlement_that_does_not_match_the_account()
    {
        var account = _service.CreateAccountWithProduct(1, Water);
        var error = Assert.Throws<InvalidOperationException>(() =>
            _service.CloseAccount(account.Id, new CloseAccountRequest { SalesDocumentTypeId = 5, Settlement = Cash(100m, 100m) }));
        Assert.Equal("O total da liquidação já não corresponde ao total da conta.", error.Message);
        Assert.False(_service.GetAccount(account.Id).IsClosed);
    }

    [Fact]
    public void Line_price_discount_and_tax_change_only_as_far_as_the_document_type_allows()
    {
        var account = _service.CreateAccountWithProduct(1, Water);
        var line = account.Lines.Single();
        _service.SetLineUnitPrice(account.Id, line.Id, 650m);
        Assert.Equal(650m, _service.GetAccount(account.Id).Total);

        var discount = Assert.Throws<InvalidOperationException>(() => _service.SetLineDiscount(account.Id, line.Id, 10m));
        // Only the start of the message is compared, because the allowed maximum depends on the
        // document type.
        Assert.StartsWith("O desconto deve estar entre 0 e ", discount.Message);
        var tax = Assert.Throws<InvalidOperationException>(() => _service.SetLineVatRate(account.Id, line.Id, 7m));
        Assert.Equal("Não tem permissão para alterar a taxa de imposto deste documento.", tax.Message);
        // The same VAT change goes through with supervisor authorization.
        _service.SetLineVatRate(account.Id, line.Id, 7m, supervisorAuthorized: true);
        Assert.Equal(7m, _service.GetAccount(account.Id).Lines.Single().VatRate);
    }

    [Fact]
    public void Split_transfer_merge_and_change_table()
    {
        var account = _service.CreateAccountWithProduct(1, Water);
        _service.AddProductQuantity(account.Id, Coffee, 3m);
        var coffee = _service.GetAccount(account.Id).Lines.Single(x => x.ProductId == Coffee);

        // One of three coffees splits off: 900 in the new account, 700 + 2 × 900 left behind.
        var split = _service.SplitAccount(account.Id, new[] { new AccountLineSplit(coffee.Id, 1m) });
        Assert.Equal(900m, split.Total);
        Assert.Equal(700m + 1_800m, _service.GetAccount(account.Id).Total);
        Assert.Equal(2, _service.GetOpenAccounts(1).Count);

        _service.ChangeAccountTable(split.Id, 2);
        // Accounts on different tables cannot be merged, so the split one goes back to table 1
        // first.
        Assert.Throws<InvalidOperationException>(() => _service.MergeAccounts(split.Id, account.Id));
        _service.ChangeAccountTable(split.Id, 1);
        _service.MergeAccounts(split.Id, account.Id);
        Assert.Equal(700m + 2_700m, _service.GetAccount(account.Id).Total);
        Assert.Single(_service.GetOpenAccounts(1));
        _service.ChangeAccountTable(account.Id, 2);
        Assert.Single(_service.GetOpenAccounts(2));

        var left = _service.GetAccount(account.Id);
        var water = left.Lines.Single(x => x.ProductId == Water);
        var transfer = _service.ApplyAccountTransfer(new AccountTransferRequest
        {
            LeftAccountId = left.Id, ExpectedLeftUpdatedAt = left.UpdatedAt, RightTableId = 3, OperatorName = "Ana",
            Moves = { new AccountTransferMove(left.Id, water.Id, 1m) }
        });
        Assert.Equal(700m, transfer.RightAccount.Total);
        Assert.Equal(3, transfer.RightAccount.TableId);
        Assert.Contains(transfer.Log.Lines, x => x.Code == "AGU001");
    }

    [Fact]
    public void An_account_held_by_another_station_cannot_be_taken_or_moved_to_another_shift()
    {
        var account = _service.CreateAccountWithProduct(1, Water);
        // Places the account in shift 7, the SourceShiftId checked in the audit below.
        _service.SetAccountAccessMetadata(account.Id, 7, 1, "Sala", 1, "Ana", 1);
        account = _service.GetAccount(account.Id);
        var owner = Guid.NewGuid();
        _service.AcquireAccountOperationLock(account.Id, account.UpdatedAt, owner, "POSTO1", 1, "Ana", "Pagamento");

        // A second service over the same file stands in for another station.
        var other = new PosService(new JsonPosRepository(_folder.File("pos.json")));
        var busy = Assert.Throws<InvalidOperationException>(() =>
            other.AcquireAccountOperationLock(account.Id, account.UpdatedAt, Guid.NewGuid(), "POSTO2", 2, "Rui", "Pagamento"));
        Assert.Equal("A conta está em pagamento por Ana. Aguarde a conclusão da operação.", busy.Message);
        var request = new AccountShiftTransferRequest
        {
            DestinationShiftId = 8, DestinationCashRegisterTypeId = 1, OperatorName = "Rui", Workstation = "POSTO2",
            Reason = AccountShiftTransferReason.OtherShift,
            Accounts = { new AccountShiftTransferItem(account.Id, account.UpdatedAt) }
        };
        // Moving the account to another shift is refused while Ana's lock is held.
        Assert.Throws<InvalidOperationException>(() => other.TransferAccountsToShift(request));

        _service.ReleaseAccountOperationLock(account.Id, owner);
        var moved = other.TransferAccountsToShift(request);
        Assert.Equal(8, moved.Accounts.Single().ShiftId);
        Assert.Equal(7, moved.Audits.Single().SourceShiftId);
        // Repeating the same request leaves shift 8 and adds no second audit.
        Assert.Equal(8, other.TransferAccountsToShift(request).Accounts.Single().ShiftId);
        Assert.Single(other.AccountShiftTransferAudits);

        var kept = other.GetAccount(account.Id); // already in shift 8: nothing moves, but the lock is taken and saved
        // A new operation with KeepOperationLock leaves Rui holding the lock, so Ana is now
        // refused.
        request.OperationId = Guid.NewGuid();
        request.KeepOperationLock = true;
        request.Accounts[0] = new AccountShiftTransferItem(account.Id, kept.UpdatedAt);
        other.TransferAccountsToShift(request);
        var held = Assert.Throws<InvalidOperationException>(() =>
            _service.AcquireAccountOperationLock(account.Id, kept.UpdatedAt, owner, "POSTO1", 1, "Ana", "Pagamento"));
        Assert.Equal("A conta está em pagamento por Rui. Aguarde a conclusão da operação.", held.Message);
    }

    [Fact]
    public void Online_order_lines_are_imported_once_into_the_table_account()
    {
        var account = _service.CreateAccount(4);
        var lines = new[] { new OnlineOrderImportLine("P1", "L1", "HAM001", 2m, "sem cebola", new[] { 1003 }) };
        var accepted = _service.ImportOnlineOrder(account.Id, lines);
        Assert.Equal(1, accepted.ImportedLines);
        // Modifier 1003 adds 900 to the 6500 burger, for each of the 2 units.
        Assert.Equal(2m * (6_500m + 900m), accepted.Account.Total);
        Assert.Equal(0, _service.ImportOnlineOrder(account.Id, lines).ImportedLines);
        // The online ids are trimmed, so padded copies of P1/L1 count as already imported.
        Assert.Equal(0, _service.ImportOnlineOrder(account.Id, new[] { new OnlineOrderImportLine("P1 ", " L1", "HAM001", 2m, "") }).ImportedLines);

        var unknown = Assert.Throws<InvalidOperationException>(() =>
            _service.ImportOnlineOrder(account.Id, new[] { new OnlineOrderImportLine("P1", "L2", "XPTO", 1m, "") }));
        Assert.Equal("O artigo online «XPTO» não existe no catálogo local.", unknown.Message);
    }
}
