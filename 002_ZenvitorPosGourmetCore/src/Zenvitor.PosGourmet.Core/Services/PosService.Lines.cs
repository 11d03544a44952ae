/*
 * Edits the lines of an open account: importing online-order lines, changing quantity, unit,
 * price, discount, VAT and notes, reordering, removing unsent lines and reversing sent ones. Each
 * public method first loads the account through RequireOpenAccount, checks a document-type
 * permission unless supervisorAuthorized is true, finds the line, validates the input, changes the
 * line in place and then calls Touch(account, true). Increases in quantity or unit factor are
 * checked through ValidateProposedLine on a cloned line before the real line changes, so a
 * rejected change leaves the line as it was. Removal only sets IsRemoved, and a sent line is
 * undone by appending a negative reversal line.
 */
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;
namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
    /// <summary>
    /// Works in two passes: the first loop validates and resolves every incoming line without
    /// touching the account, stock is then validated for existing and new lines together, and only
    /// then are lines appended. The result counts only newly added lines and sums their quantities,
    /// so if lines A (qty 2) and B (qty 1) arrive and A was imported before, it reports 1 line and
    /// quantity 1.
    /// </summary>
    public OnlineOrderAcceptance ImportOnlineOrder(
        Guid accountId,
        IReadOnlyList<OnlineOrderImportLine> lines)
    {
        var account = RequireOpenAccount(accountId);
        if (lines.Count == 0)
            throw new InvalidOperationException(
                "Seleccione pelo menos uma linha do pedido online.");

        var resolved = new List<(
            OnlineOrderImportLine Source,
            Product Product,
            List<SelectedModifier> Modifiers)>();
        // Keys join the trimmed order id and line id with a unit-separator character, so "12"+"3"
        // and "1"+"23" stay distinct; the case-insensitive comparer matches the comparison used
        // against existing lines below.
        var sourceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in lines)
        {
            if (string.IsNullOrWhiteSpace(source.OnlineOrderId) ||
                string.IsNullOrWhiteSpace(source.OnlineOrderLineId))
                throw new InvalidOperationException(
                    "A origem do pedido online não foi identificada.");
            if (source.Quantity <= 0)
                throw new InvalidOperationException(
                    "A quantidade do pedido online deve ser superior a zero.");
            // The duplicate check runs before the already-imported check, so a pair repeated
            // inside one request throws even if that pair is already on the account.
            if (!sourceKeys.Add(
                source.OnlineOrderId.Trim() + "\u001F" + source.OnlineOrderLineId.Trim()))
                throw new InvalidOperationException(
                    "O pedido online contém a mesma linha mais de uma vez.");
            // Existing account lines with the same trimmed pair, including lines marked removed,
            // cause the source line to be skipped, so resending an order adds only the lines not
            // yet imported.
            if (account.Lines.Any(line =>
                line.OnlineOrderId.Equals(
                    source.OnlineOrderId.Trim(),
                    StringComparison.OrdinalIgnoreCase) &&
                line.OnlineOrderLineId.Equals(
                    source.OnlineOrderLineId.Trim(),
                    StringComparison.OrdinalIgnoreCase)))
                continue;

            // The catalogue is searched by Code or LegacyKey, case-insensitively, and the first
            // match in catalogue order is used.
            var product = _state.Products.FirstOrDefault(item =>
                item.Code.Equals(source.ProductCode, StringComparison.OrdinalIgnoreCase) ||
                item.LegacyKey.Equals(
                    source.ProductCode,
                    StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException(
                    $"O artigo online «{source.ProductCode}» não existe no catálogo local.");
            if (!product.IsAvailable)
                throw new InvalidOperationException(
                    $"O artigo «{product.Name}» não está disponível para venda.");

            var documentType = ResolveStockDocumentType(account);
            // The last argument is true when the stock document type can ignore stock or has a
            // StockMovementId of 0.
            var modifiers = ResolveModifiers(
                product,
                source.ModifierIds,
                documentType.CanIgnoreStock || documentType.StockMovementId == 0);
            resolved.Add((source, product, modifiers));
        }

        // Synthetic lines with UnitFactor 1 are appended to the account's current lines, so the
        // new quantities are checked together with everything the account already holds; this also
        // runs when every source line was skipped.
        PosStockPolicy.Validate(
            _state,
            account,
            ResolveStockDocumentType(account),
            account.Lines.Concat(resolved.Select(item => new OrderLine
            {
                ProductId = item.Product.Id,
                Quantity = item.Source.Quantity,
                UnitFactor = 1,
                Modifiers = item.Modifiers
            })));
        // The account's warehouse is taken from the first resolved product only when none is set
        // yet; later products do not change it.
        if (account.StockWarehouseId == 0 && resolved.Count > 0)
            account.StockWarehouseId = resolved[0].Product.StockWarehouseId;

        foreach (var item in resolved)
        {
            var source = item.Source;
            var product = item.Product;
            // Imported lines always start at price level 1 and unit factor 1, with the price from
            // the account's price list; the slot lists are copied with ToList so the line does not
            // share the product's list instances.
            account.Lines.Add(new OrderLine
            {
                ProductId = product.Id,
                Code = product.Code,
                Description = product.Name,
                Unit = product.Unit,
                UnitFactor = 1,
                PriceLevel = 1,
                Quantity = source.Quantity,
                UnitGrossPrice = ResolveAccountProductPrice(account, product),
                PriceListId = account.PriceListId,
                PriceListName = account.PriceListName,
                VatRate = product.VatRate,
                Notes = source.Notes?.Trim() ?? string.Empty,
                ImagePath = product.ImagePath,
                ProductionDestination = product.ProductionDestination,
                HasExplicitProductionRouting = product.HasExplicitProductionRouting,
                CommandPrinterSlots = product.CommandPrinterSlots.ToList(),
                KdsMonitorSlots = product.KdsMonitorSlots.ToList(),
                Modifiers = item.Modifiers,
                OnlineOrderId = source.OnlineOrderId.Trim(),
                OnlineOrderLineId = source.OnlineOrderLineId.Trim()
            });
        }

        // An import in which every line was already present adds nothing and leaves the account
        // untouched.
        if (resolved.Count > 0)
            Touch(account, true);
        return new OnlineOrderAcceptance(
            account,
            resolved.Count,
            resolved.Sum(item => item.Source.Quantity));
    }
    /// <summary>
    /// Applies a relative delta. The menu check and the stock check on the cloned line run only for
    /// increases, and a result of zero or less needs CanRemoveLines unless a supervisor authorised
    /// it. For example, quantity 2 with delta -2 becomes 0 and the line is marked removed.
    /// </summary>
    public void ChangeQuantity(
        Guid accountId, Guid lineId, decimal delta,
        bool supervisorAuthorized = false)
    {
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanChangeQuantity,
                "Não tem permissão para alterar quantidades neste documento.");
        var line = RequireEditableLine(account, lineId);
        if (delta > 0) RequireSelectedMenuProduct(line.ProductId);
        if (line.Quantity + delta <= 0 && !supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanRemoveLines,
                "Não tem permissão para remover linhas neste documento.");
        if (delta > 0)
            ValidateProposedLine(account, line, CloneLine(line, line.Quantity + delta));
        line.Quantity += delta;
        // The quantity keeps its zero or negative value (1 with delta -3 stores -2); only the flag
        // marks the line as removed.
        if (line.Quantity <= 0) line.IsRemoved = true;
        Touch(account, true);
    }
    /// <summary>
    /// Sets an absolute quantity and rejects zero or less, so this path can never remove a line.
    /// Only increases are checked: going from 3 to 5 validates a clone with quantity 5, while going
    /// from 3 to 1 is applied directly.
    /// </summary>
    public void SetLineQuantity(Guid accountId, Guid lineId, decimal quantity,
        bool supervisorAuthorized = false)
    {
        if (quantity <= 0) throw new InvalidOperationException("A quantidade deve ser superior a zero.");
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanChangeQuantity,
                "Não tem permissão para alterar quantidades neste documento.");
        var line = RequireEditableLine(account, lineId);
        if (quantity > line.Quantity) RequireSelectedMenuProduct(line.ProductId);
        if (quantity > line.Quantity)
            ValidateProposedLine(account, line, CloneLine(line, quantity));
        line.Quantity = quantity;
        Touch(account, true);
    }
    /// <summary>
    /// Needs no document permission and accepts any line that is not removed. When the line is
    /// already last it returns without calling Touch.
    /// </summary>
    public void MoveLineToEnd(Guid accountId, Guid lineId)
    {
        var account = RequireOpenAccount(accountId);
        var line = account.Lines.FirstOrDefault(x => x.Id == lineId && !x.IsRemoved)
            ?? throw new InvalidOperationException("Linha não encontrada.");
        if (ReferenceEquals(account.Lines.LastOrDefault(), line)) return;
        account.Lines.Remove(line);
        account.Lines.Add(line);
        Touch(account, true);
    }
    /// <summary>
    /// With supervisor authorisation the document type is resolved without a permission check, but
    /// its maximum discount still applies.
    /// </summary>
    public void SetLineDiscount(Guid accountId, Guid lineId, decimal percent,
        bool supervisorAuthorized = false)
    {
        var account = RequireOpenAccount(accountId);
        var documentType = supervisorAuthorized
            ? ResolveDocumentType(account)
            : RequireDocumentPermission(account,
                type => type.CanChangeDiscount,
                "Não tem permissão para alterar o desconto deste documento.");
        var line = RequireEditableLine(account, lineId);
        // The configured maximum is clamped to 0–100, so 150 allows up to 100% and -5 allows only
        // a 0% discount.
        var maximum = Math.Clamp(documentType.MaximumDiscountPercent, 0, 100);
        if (percent < 0 || percent > maximum)
            throw new InvalidOperationException($"O desconto deve estar entre 0 e {maximum:N2}%.");
        line.DiscountPercent = percent;
        Touch(account, true);
    }
    /// <summary>
    /// Zero is accepted here, unlike SetLinePriceUnit; the stored price is rounded through
    /// Money.Round.
    /// </summary>
    public void SetLineUnitPrice(Guid accountId, Guid lineId, decimal grossPrice,
        bool supervisorAuthorized = false)
    {
        if (grossPrice < 0) throw new InvalidOperationException("O preço unitário não pode ser negativo.");
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanChangePrice,
                "Não tem permissão para alterar o preço unitário deste documento.");
        var line = RequireEditableLine(account, lineId);
        line.UnitGrossPrice = Money.Round(grossPrice);
        Touch(account, true);
    }
    /// <summary>
    /// All argument checks run before the account is loaded. Stock is validated only when the unit
    /// factor grows: switching from factor 1 to 6 at the same quantity validates a clone with
    /// factor 6, while switching to a smaller factor is applied directly.
    /// </summary>
    public void SetLinePriceUnit(Guid accountId, Guid lineId, decimal grossPrice,
        string unit, decimal unitFactor, int priceLevel, bool supervisorAuthorized = false)
    {
        if (grossPrice <= 0)
            throw new InvalidOperationException("O preço da unidade deve ser superior a zero.");
        if (string.IsNullOrWhiteSpace(unit))
            throw new InvalidOperationException("A unidade de venda não está configurada.");
        if (unitFactor <= 0)
            throw new InvalidOperationException("O factor da unidade de venda não é válido.");
        if (priceLevel is < 1 or > 3)
            throw new InvalidOperationException("O nível de preço deve estar entre PVP1 e PVP3.");
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanChangePrice,
                "Não tem permissão para alterar o preço/unidade deste documento.");
        var line = RequireEditableLine(account, lineId);
        if (unitFactor > line.UnitFactor)
        {
            var proposed = CloneLine(line, line.Quantity);
            proposed.UnitFactor = unitFactor;
            ValidateProposedLine(account, line, proposed);
        }
        line.UnitGrossPrice = Money.Round(grossPrice);
        line.Unit = unit.Trim();
        line.UnitFactor = unitFactor;
        line.PriceLevel = priceLevel;
        Touch(account, true);
    }
    public void SetLineVatRate(Guid accountId, Guid lineId, decimal rate,
        bool supervisorAuthorized = false)
    {
        // Both ends are inclusive, so 0% and 100% are accepted.
        if (rate is < 0 or > 100)
            throw new InvalidOperationException("A taxa de imposto deve estar entre 0 e 100%.");
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanChangeTaxRate,
                "Não tem permissão para alterar a taxa de imposto deste documento.");
        var line = RequireEditableLine(account, lineId);
        line.VatRate = rate;
        Touch(account, true);
    }
    /// <summary>
    /// Needs no document permission, only an open account and an editable line.
    /// </summary>
    public void UpdateLineNotes(Guid accountId, Guid lineId, string? notes)
    {
        var account = RequireOpenAccount(accountId);
        var line = RequireEditableLine(account, lineId);
        if (line.IsRemoved)
            throw new InvalidOperationException(
                "Uma linha removida não pode receber observações.");

        // Splits on semicolons and line breaks, trims the parts, drops empty ones and removes
        // case-insensitive duplicates; for example "sem sal;\n sem sal ;bem passado" becomes "sem
        // sal; bem passado".
        var normalized = string.Join(
            "; ",
            (notes ?? string.Empty)
                .Split(
                    new[] { ';', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.CurrentCultureIgnoreCase));
        // The limit applies to the normalised text including the "; " separators, not to the raw
        // input.
        if (normalized.Length > 500)
            throw new InvalidOperationException(
                "A observação do artigo não pode ultrapassar 500 caracteres.");
        // The ordinal comparison means a change only in letter case is still saved, while
        // identical text returns without calling Touch.
        if (line.Notes.Equals(normalized, StringComparison.Ordinal))
            return;
        line.Notes = normalized;
        Touch(account, true);
    }
    /// <summary>
    /// Finds the line by id whether or not it is already removed, instead of using
    /// RequireEditableLine.
    /// </summary>
    public void RemoveLine(
        Guid accountId,
        Guid lineId,
        bool supervisorAuthorized = false)
    {
        var account = RequireOpenAccount(accountId);
        if (!supervisorAuthorized)
            RequireDocumentPermission(account,
                type => type.CanRemoveLines,
                "Não tem permissão para remover linhas neste documento.");
        var line = account.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw new InvalidOperationException("Linha não encontrada.");
        // Sent lines cannot simply be flagged as removed; they go through ReverseSentLine instead.
        if (line.IsSent)
            throw new InvalidOperationException(
                "Uma linha já enviada exige motivo de remoção no fluxo KDS.");
        line.IsRemoved = true;
        Touch(account, true);
    }
    /// <summary>
    /// Always requires CanRemoveLines, with no supervisor bypass. It appends a copy with the
    /// quantity negated and links it to the original through ReversesLineId; the original is left
    /// unchanged. A sent line with quantity 3 gets a reversal with quantity -3 at the same price
    /// and discount, so the two lines net to zero.
    /// </summary>
    public OrderLine ReverseSentLine(Guid accountId, Guid lineId)
    {
        var account = RequireOpenAccount(accountId);
        RequireDocumentPermission(account,
            type => type.CanRemoveLines,
            "Não tem permissão para remover linhas neste documento.");
        var original = account.Lines.FirstOrDefault(line =>
            line.Id == lineId && !line.IsRemoved)
            ?? throw new InvalidOperationException("Linha não encontrada.");
        if (!original.IsSent)
            throw new InvalidOperationException(
                "A linha ainda não foi enviada e pode ser removida normalmente.");
        // Rejecting non-positive quantities and lines flagged IsReversal stops a reversal from
        // being reversed again.
        if (original.Quantity <= 0 || original.IsReversal)
            throw new InvalidOperationException(
                "Uma linha de estorno já enviada não pode ser estornada novamente.");
        // Only an existing reversal that is not removed blocks a new one, so a removed reversal
        // allows the line to be reversed again.
        if (account.Lines.Any(line =>
            !line.IsRemoved && line.ReversesLineId == original.Id))
            throw new InvalidOperationException(
                "Esta linha já possui um estorno.");

        // The modifiers are copied into new SelectedModifier instances, so the reversal and the
        // original do not share modifier objects.
        var reversal = new OrderLine
        {
            ProductId = original.ProductId,
            Code = original.Code,
            Description = original.Description,
            Unit = original.Unit,
            UnitFactor = original.UnitFactor,
            PriceLevel = original.PriceLevel,
            Quantity = -original.Quantity,
            UnitGrossPrice = original.UnitGrossPrice,
            PriceListId = original.PriceListId,
            PriceListName = original.PriceListName,
            VatRate = original.VatRate,
            DiscountPercent = original.DiscountPercent,
            ReversesLineId = original.Id,
            SuppressStockMovement = original.SuppressStockMovement,
            Notes = original.Notes,
            ImagePath = original.ImagePath,
            ProductionDestination = original.ProductionDestination,
            HasExplicitProductionRouting = original.HasExplicitProductionRouting,
            CommandPrinterSlots = original.CommandPrinterSlots.ToList(),
            KdsMonitorSlots = original.KdsMonitorSlots.ToList(),
            Modifiers = original.Modifiers.Select(x => new SelectedModifier
            {
                ModifierId = x.ModifierId,
                ProductId = x.ProductId,
                Code = x.Code,
                Description = x.Description,
                Unit = x.Unit,
                QuantityPerUnit = x.QuantityPerUnit,
                StockUnitFactor = x.StockUnitFactor,
                UnitGrossPrice = x.UnitGrossPrice,
                VatRate = x.VatRate,
                IsOptional = x.IsOptional,
                ShowOnDocument = x.ShowOnDocument,
                MovesStock = x.MovesStock
            }).ToList()
        };
        account.Lines.Add(reversal);
        Touch(account, true);
        return reversal;
    }
}
