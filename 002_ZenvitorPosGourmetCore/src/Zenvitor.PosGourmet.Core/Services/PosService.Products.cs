/*
 * Edits the metadata of open accounts, answers catalog queries, and adds products to accounts as
 * order lines. Each account mutator first resolves the account through RequireOpenAccount and then
 * calls Touch(account, true) to record the change. Some mutators call Touch only when a field
 * actually changed. Catalog queries filter _state.Products by selected menu and availability, and
 * they read lazily built caches (_familyIndex, _subFamilyIndex, _productSearchIndex) that
 * ReplaceProducts resets. The add paths check stock through PosStockPolicy before merging into a
 * matching pending line or appending a new one.
 */
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Services;

public sealed partial class PosService
{
	/// <summary>
	/// Fills only values that are still missing and never overwrites them: a type id at or below
	/// zero is replaced only by a positive one, and a negative operator level only by a
	/// non-negative one. For example, an account with type 0, an incoming 3 and a blank name gets
	/// type 3 named "Zona 3".
	/// </summary>
	public void RepairAccountAccessMetadata(
		Guid accountId,
		int cashRegisterTypeId,
		string cashRegisterTypeName,
		int operatorLevel)
	{
		var account = RequireOpenAccount(accountId);
		var changed = false;
		if (account.CashRegisterTypeId <= 0 && cashRegisterTypeId > 0)
		{
			account.CashRegisterTypeId = cashRegisterTypeId;
			account.CashRegisterTypeName = string.IsNullOrWhiteSpace(cashRegisterTypeName)
				? $"Zona {cashRegisterTypeId}"
				: cashRegisterTypeName.Trim();
			changed = true;
		}

		if (account.OpenedByOperatorLevel < 0 && operatorLevel >= 0)
		{
			account.OpenedByOperatorLevel = operatorLevel;
			changed = true;
		}

		if (changed) Touch(account, true);
	}
	public void SetAccountOpenedBy(Guid accountId, int operatorId, string operatorName)
	{
		var account = RequireOpenAccount(accountId);
		// The first recorded opener wins, so once an id or a name is set this returns silently.
		// Because this check comes first, a blank name only throws for an account with no opener
		// yet.
		if (account.OpenedByOperatorId != 0 || !string.IsNullOrWhiteSpace(account.OpenedByOperatorName)) return;
		if (string.IsNullOrWhiteSpace(operatorName))
			throw new InvalidOperationException("O operador que abriu a conta não foi identificado.");
		account.OpenedByOperatorId = operatorId;
		account.OpenedByOperatorName = operatorName.Trim();
		Touch(account, true);
	}

	public void SetAccountOnlineCustomer(Guid accountId, string customerName, string customerPhone)
	{
		var account = RequireOpenAccount(accountId);
		// Accounts linked to a registered customer (positive CustomerId) are left unchanged. Blank
		// inputs never clear existing values; names are compared by culture and phones ordinally.
		if (account.CustomerId > 0) return;
		var changed = false;
		if (!string.IsNullOrWhiteSpace(customerName) && !account.CustomerName.Equals(customerName.Trim(), StringComparison.CurrentCulture))
		{
			account.CustomerName = customerName.Trim();
			changed = true;
		}

		if (!string.IsNullOrWhiteSpace(customerPhone) && !account.CustomerPhone.Equals(customerPhone.Trim(), StringComparison.Ordinal))
		{
			account.CustomerPhone = customerPhone.Trim();
			changed = true;
		}

		if (changed) Touch(account, true);
	}

	public void SetAccountCustomer(
		Guid accountId,
		int customerId,
		string customerName,
		string customerTaxId,
		string customerTaxCountryCode = "AO",
		string? customerPhone = null,
		string? customerReference = null)
	{
		var account = RequireOpenAccount(accountId);
		// A blank name becomes "Consumidor final". Unlike SetAccountOnlineCustomer, every customer
		// field is overwritten here, and a null phone or reference becomes empty.
		var normalizedName = string.IsNullOrWhiteSpace(customerName) ? "Consumidor final" : customerName.Trim();
		// Negative ids clamp to 0. The clamped id and the normalized name then feed
		// NormalizeTaxId, so these assignments must come before it.
		account.CustomerId = Math.Max(0, customerId);
		account.CustomerReference = customerReference?.Trim() ?? string.Empty;
		account.CustomerName = normalizedName;
		account.CustomerTaxId = PosCustomerDefaults.NormalizeTaxId(account.CustomerId, normalizedName, customerTaxId);
		// The country defaults to "AO" and is upper-cased, so " ao " is stored as "AO".
		account.CustomerTaxCountryCode = string.IsNullOrWhiteSpace(customerTaxCountryCode) ? "AO" : customerTaxCountryCode.Trim().ToUpperInvariant();
		account.CustomerPhone = customerPhone?.Trim() ?? string.Empty;
		Touch(account, true);
	}

	public void SetAccountDocumentType(Guid accountId, int documentTypeId)
	{
		var account = RequireOpenAccount(accountId);
		// Only ids present in the state's document-type list are accepted. The abbreviation and
		// SAF-T source document are copied onto the account with the id.
		var documentType = _state.SalesDocumentTypes.FirstOrDefault(x => x.Id == documentTypeId)
			?? throw new InvalidOperationException("O tipo de documento não está autorizado para este perfil.");
		account.SalesDocumentTypeId = documentTypeId; account.SalesDocumentAbbreviation = documentType.Abbreviation;
		account.SalesDocumentSaftSourceDocument = documentType.SaftSourceDocument;
		Touch(account, true);
	}
	public IReadOnlyList<Product> SearchProducts(string? search, int? familyId, int? subFamilyId = null, bool allowOutOfStock = false)
	{
		// Products that control stock appear only with positive available stock, unless
		// allowOutOfStock is set. The filters compose lazily and all run at ToList.
		IEnumerable<Product> query = _state.Products.Where(x => IsInSelectedMenu(x.Id) && x.IsAvailable && (!x.ControlsStock || GetAvailableStock(x.Id) > 0 || allowOutOfStock));
		if (familyId.HasValue) query = query.Where(x => x.FamilyId == familyId.Value);
		if (subFamilyId.HasValue) query = query.Where(x => x.SubFamilyId == subFamilyId.Value);
		if (!string.IsNullOrWhiteSpace(search))
		{
			// The search index is built on the first search that has a non-blank term.
			EnsureProductSearchIndex();
			var term = TextSearch.Normalize(search);
			// The term is normalized the same way as the cached fields and matched as an ordinal
			// substring of the name or the code. Products missing from the index are excluded.
			query = query.Where(x => _productSearchIndex!.TryGetValue(x.Id, out var cached)
				&& (cached.Name.Contains(term, StringComparison.Ordinal)
					|| cached.Code.Contains(term, StringComparison.Ordinal)));
		}
		// Favorites come first, then the rest in name order.
		return query.OrderByDescending(x => x.IsFavorite).ThenBy(x => x.Name).ToList();
	}

	public IReadOnlyList<(int Id, string Name)> GetFamilies()
	{
		// Computed once and reused until ReplaceProducts resets it. Grouping by both id and name
		// means one family id with two names is listed twice.
		return _familyIndex ??= Array.AsReadOnly(_state.Products
			.Where(x => x.IsAvailable && IsInSelectedMenu(x.Id))
			.GroupBy(x => new { x.FamilyId, x.FamilyName }).OrderBy(x => x.Key.FamilyName)
			.Select(x => (x.Key.FamilyId, x.Key.FamilyName)).ToArray());
	}

	public IReadOnlyList<(int Id, string Name)> GetSubFamilies(int familyId)
	{
		// Results are cached per family id; ReplaceProducts clears this dictionary.
		if (_subFamilyIndex.TryGetValue(familyId, out var cached)) return cached;
		// Subfamily id 0 is excluded, and blank subfamily names are shown as "Sem subfamília".
		var result = Array.AsReadOnly(_state.Products
			.Where(x => x.IsAvailable && IsInSelectedMenu(x.Id) && x.FamilyId == familyId && x.SubFamilyId != 0)
			.GroupBy(x => new { x.SubFamilyId, x.SubFamilyName }).OrderBy(x => x.Key.SubFamilyName)
			.Select(x => (x.Key.SubFamilyId, string.IsNullOrWhiteSpace(x.Key.SubFamilyName) ? "Sem subfamília" : x.Key.SubFamilyName))
			.ToArray());
		_subFamilyIndex[familyId] = result;
		return result;
	}

	public void ReplaceProducts(IReadOnlyList<Product> products, bool persist = true)
	{
		// For duplicate ids, the first product in the current list is used for comparison.
		var currentProducts = _state.Products.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
		foreach (var product in products)
		{
			// Keep the catalog metadata, but do not let an older stock
			// observation overwrite newer projected stock.
			if (currentProducts.TryGetValue(product.Id, out var current)
				&& current.StockWarehouseId == product.StockWarehouseId
				&& current.StockObservedAtUtc > product.StockObservedAtUtc)
			{
				// Mutates the incoming product. For example, if the current stock is 4 observed at
				// T2 and the incoming stock is 7 observed at an earlier T1 in the same warehouse,
				// the product keeps 4 and T2.
				product.Stock = current.Stock;
				product.StockObservedAtUtc = current.StockObservedAtUtc;
			}
		}
		_state.Products = products.ToList();
		// Each cache is derived from the product list, so all of them are reset when it is
		// swapped.
		_stockProjectionCache = null;
		_familyIndex = null;
		_subFamilyIndex.Clear();
		_productSearchIndex = null;
		// With persist false the list is replaced in memory only.
		if (persist) Save();
	}

	private void EnsureProductSearchIndex()
	{
		if (_productSearchIndex is not null) return;
		// The catalog may contain duplicate IDs; grouping keeps the index
		// tolerant of them.
		_productSearchIndex = _state.Products.GroupBy(x => x.Id).ToDictionary(
			x => x.Key,
			x =>
			{
				// Within a duplicate-id group, the first product supplies the indexed name and
				// code.
				var product = x.First();
				return (TextSearch.Normalize(product.Name), TextSearch.Normalize(product.Code));
			});
	}

	public void ReplaceRoomsAndTables(IReadOnlyList<Room> rooms, IReadOnlyList<DiningTable> tables)
	{
		_state.Rooms = rooms.ToList();
		_state.Tables = tables.ToList();
	}

	public void AddProduct(Guid accountId, int productId, IReadOnlyCollection<int>? selectedModifierIds = null, bool separateLine = false, bool allowOutOfStock = false)
	{
		var account = RequireOpenAccount(accountId);
		// Adds a quantity of exactly one.
		AddProductToAccount(account, productId, 1, selectedModifierIds, separateLine, allowOutOfStock);
		Touch(account, true);
	}

	public void AddProductQuantity(Guid accountId, int productId, decimal quantity, IReadOnlyCollection<int>? selectedModifierIds = null, bool separateLine = false, bool allowOutOfStock = false)
	{
		// A zero or negative quantity is rejected before the account is even looked up.
		if (quantity <= 0) throw new InvalidOperationException("A quantidade deve ser superior a zero.");
		var account = RequireOpenAccount(accountId);
		AddProductToAccount(account, productId, quantity, selectedModifierIds, separateLine, allowOutOfStock);
		Touch(account, true);
	}

	private void AddProductToAccount(Account account, int productId, decimal quantity, IReadOnlyCollection<int>? selectedModifierIds, bool separateLine, bool allowOutOfStock = false)
	{
		// The product must belong to the selected menu before it is looked up.
		RequireSelectedMenuProduct(productId);
		var product = _state.Products.FirstOrDefault(x => x.Id == productId) ?? throw new InvalidOperationException("Artigo não encontrado.");
		if (!product.IsAvailable)
			throw new InvalidOperationException("O artigo não está disponível para venda.");
		var documentType = ResolveStockDocumentType(account);
		// Modifiers may skip stock checks if the caller allows it, if the document type can ignore
		// stock, or if it has no stock movement (StockMovementId 0).
		var selectedModifiers = ResolveModifiers(product, selectedModifierIds, allowOutOfStock || documentType.CanIgnoreStock || documentType.StockMovementId == 0);
		// Validation runs over the existing lines plus a candidate line, so it checks the total
		// the account would hold, not just the added quantity.
		if (!allowOutOfStock) PosStockPolicy.Validate(_state, account, documentType, account.Lines.Concat(new[]
		{
			new OrderLine
			{
				ProductId = product.Id,
				Quantity = quantity,
				UnitFactor = 1,
				Modifiers = selectedModifiers
			}
		}));
		// An account without a warehouse takes the warehouse of the first product added to it.
		if (account.StockWarehouseId == 0) account.StockWarehouseId = product.StockWarehouseId;
		// Modifier ids are sorted before joining, so selecting 7 then 3 gives "3,7", the same as
		// selecting 3 then 7.
		var signature = string.Join(",", selectedModifiers.OrderBy(x => x.ModifierId).Select(x => x.ModifierId));
		// Only a pending line is merged into: unsent, not removed or reversed, positive,
		// undiscounted, unit factor 1, no notes, and with an identical modifier set. Setting
		// separateLine always creates a new line.
		var existing = separateLine ? null : account.Lines.FirstOrDefault(x =>
			x.ProductId == productId
			&& !x.IsSent
			&& !x.IsRemoved
			&& !x.IsReversal
			&& x.Quantity > 0
			&& x.DiscountPercent == 0
			&& x.ModifierSignature == signature
			&& x.UnitFactor == 1
			&& !x.SuppressStockMovement
			&& x.Modifiers.All(old => selectedModifiers.Any(current =>
				current.ModifierId == old.ModifierId &&
				current.QuantityPerUnit == old.QuantityPerUnit &&
				current.StockUnitFactor == old.StockUnitFactor &&
				current.MovesStock == old.MovesStock))
			&& string.IsNullOrWhiteSpace(x.Notes));

		// With no match, a new line is priced from the account's price list. The printer and KDS
		// slot lists are copied, so editing the line leaves the product untouched. Otherwise the
		// quantity is added to the matched line.
		if (existing is null)
		{
			account.Lines.Add(new OrderLine
			{
				ProductId = product.Id,
				Code = product.Code,
				Description = product.Name,
				Unit = product.Unit,
				UnitFactor = 1,
				PriceLevel = 1,
				Quantity = quantity,
				UnitGrossPrice = ResolveAccountProductPrice(account, product),
				PriceListId = account.PriceListId,
				PriceListName = account.PriceListName,
				VatRate = product.VatRate,
				ImagePath = product.ImagePath,
				ProductionDestination = product.ProductionDestination,
				HasExplicitProductionRouting = product.HasExplicitProductionRouting,
				CommandPrinterSlots = product.CommandPrinterSlots.ToList(),
				KdsMonitorSlots = product.KdsMonitorSlots.ToList(),
				Modifiers = selectedModifiers
			});
		}
		else existing.Quantity += quantity;
	}
}
