/*
 * Builds the point-of-sale catalog from the ERP database over read-only ODBC connections. The
 * catalog holds rooms, tables, products with their recipe modifiers, payment methods and sales
 * document types. What it returns depends on the current workstation's room and family visibility,
 * the configured family filters and the session user's document permissions. When a snapshot
 * client is opened, products come from the client's snapshot and are cached under a change key,
 * while the rest is still queried; Read then caches the whole catalog and a background loop
 * replaces it every five seconds until Dispose cancels the loop. Without a snapshot, each read
 * merges products from three queries before attaching modifiers.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

/// <summary>
/// The primary-constructor parameters stay captured for the instance's lifetime. A null user means
/// no session, which changes how document types are chosen, turns off the SemStock permission check
/// and makes an empty room list an error. useConfiguredSnapshot only asks for a snapshot client;
/// the cache settings can still disable it.
/// </summary>
public sealed class AccessErpCatalogReader(
    ZenvitorErpConfiguration configuration,
    ErpUserSession? user = null,
    bool useConfiguredSnapshot = false) : IDisposable
{
    /// <summary>
    /// Evaluated once, when the instance is built. It is null both when the flag is false and when
    /// OpenSnapshotClient finds the cache disabled, and every later branch treats those two cases
    /// the same way.
    /// </summary>
    public PosCatalogSnapshotClient? SnapshotClient { get; } = useConfiguredSnapshot
        ? OpenSnapshotClient(configuration)
        : null;
    /// <summary>
    /// Serialises access to _cachedCatalog among Read, ReadFresh and the background refresh loop.
    /// </summary>
    private readonly object _catalogGate = new();
    /// <summary>
    /// Only Read returns this cached value, and only while a snapshot client exists.
    /// </summary>
    private ErpCatalog? _cachedCatalog;
    /// <summary>
    /// Non-null once the refresh loop has started, so it also acts as the started-once flag.
    /// </summary>
    private CancellationTokenSource? _refreshStop;
    /// <summary>
    /// Guards the filtered snapshot product list, which ReadCore can rebuild from the refresh loop
    /// and from a caller at the same time.
    /// </summary>
    private readonly object _snapshotProductsGate = new();
    /// <summary>
    /// Filtered snapshot products reused across ReadCore calls until their key changes. A null list
    /// forces the first build.
    /// </summary>
    private IReadOnlyList<Product>? _snapshotProducts;
    private string _snapshotProductsKey = "";

    /// <summary>
    /// With no snapshot client, every call queries the database and nothing is kept. With one, the
    /// first call loads the catalog, caches it and starts the refresh loop, and later calls return
    /// the cached instance, which the loop may have replaced. ReadCore runs inside the lock, so
    /// concurrent first callers wait for a single load.
    /// </summary>
    public ErpCatalog Read()
    {
        lock (_catalogGate)
        {
            if (SnapshotClient is null)
                return ReadCore();
            if (_cachedCatalog is null)
            {
                _cachedCatalog = ReadCore();
                // Started only after a successful first load. If ReadCore throws, the cache stays
                // null and the next Read tries again.
                StartMetadataRefresh();
            }
            return _cachedCatalog;
        }
    }

    /// <summary>
    /// Always queries and overwrites the cache, even without a snapshot client, where Read never
    /// looks at the cache. It does not start the refresh loop.
    /// </summary>
    public ErpCatalog ReadFresh()
    {
        lock (_catalogGate)
            return _cachedCatalog = ReadCore();
    }

    /// <summary>
    /// Runs a fire-and-forget loop at most once per instance. The loop waits five seconds, rebuilds
    /// the catalog and swaps it in, and repeats until the token is cancelled.
    /// </summary>
    private void StartMetadataRefresh()
    {
        if (_refreshStop is not null) return;
        _refreshStop = new CancellationTokenSource();
        var token = _refreshStop.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The wait comes first, so the first refresh lands five seconds after the
                    // initial load. Cancelling during the wait throws OperationCanceledException,
                    // which ends the loop.
                    await Task.Delay(5000, token);
                    // The query runs outside the lock, so Read callers keep getting the previous
                    // catalog during the five-second rebuild instead of blocking. Only the swap is
                    // locked.
                    var fresh = ReadCore();
                    lock (_catalogGate)
                        _cachedCatalog = fresh;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Metadata refresh must never block or crash the POS.
                }
            }
        });
    }

    /// <summary>
    /// Uses one connection for every query of a catalog build. Document types are read first
    /// because the stock-sale permission is partly derived from them. Rooms come before tables
    /// because tables are matched to rooms by name.
    /// </summary>
    private ErpCatalog ReadCore()
    {
        using var connection = OpenReadOnlyConnection();
        var documentTypes = ReadSalesDocumentTypes(connection);
        // True when the user holds a SemStock document key, or when any selected document type has
        // StockMovementId 0. Without a user, HasSemStockPermission returns false, so only the
        // document types decide.
        var hasSemStockPermission = HasSemStockPermission(connection) || documentTypes.Any(d => d.StockMovementId == 0);
        var rooms = ReadRooms(connection);
        var tables = ReadTables(connection, rooms);
        // A null result means no family visibility rows exist for this station, and no station
        // filter is applied. An empty set means rows exist but none are visible, and no products
        // match.
        var visibleFamilyIds = ReadVisibleFamilyIds(connection);
        IReadOnlyList<Product> products;
        if (SnapshotClient is { } snapshotClient)
        {
            // A client with no current snapshot makes the whole build fail. The message is the
            // client's last error, or a fixed message when there is none.
            var snapshot = snapshotClient.Current
                ?? throw new InvalidOperationException(snapshotClient.LastError
                    ?? "O catálogo do Sync ainda não está disponível para esta empresa/armazém. Verifique a pasta configurada e o serviço no servidor.");
            // The key joins snapshot time ticks, the permission flag and the sorted family ids.
            // For example, ticks 638000000000000000, permission True and families {7,3} give
            // "638000000000000000:True:3,7". A null family set gives "*". The filtered list is
            // rebuilt only when one of these parts changes; sorting makes the same set in any
            // order give the same key.
            var key = snapshot.GeneratedAtUtc.Ticks + ":" + hasSemStockPermission + ":" + (visibleFamilyIds is null
                ? "*"
                : string.Join(",", visibleFamilyIds.OrderBy(x => x)));
            lock (_snapshotProductsGate)
            {
                if (_snapshotProducts is null || key != _snapshotProductsKey)
                {
                    _snapshotProducts = PosCatalogSnapshotFilter.Apply(
                        snapshot.Products,
                        configuration,
                        visibleFamilyIds,
                        hasSemStockPermission);
                    // Each filtered product is stamped with this reader's warehouse. Products and
                    // modifiers without an observation time take the snapshot generation time.
                    foreach (var item in _snapshotProducts)
                    {
                        item.StockWarehouseId = configuration.WarehouseId;
                        if (item.StockObservedAtUtc == default)
                            item.StockObservedAtUtc = snapshot.GeneratedAtUtc;
                        foreach (var modifier in item.Modifiers)
                        {
                            if (modifier.StockObservedAtUtc == default)
                                modifier.StockObservedAtUtc = snapshot.GeneratedAtUtc;
                        }
                    }
                    _snapshotProductsKey = key;
                }
                products = _snapshotProducts;
            }
        }
        else
        {
            // Local order: the price/stock view first, then products missing from that view, then
            // recipe parents. Each later step skips ids already present, so the earliest source
            // wins. ReadModifiers runs last because it resolves recipe parents against the full
            // list.
            var imageLocator = new ProductImageLocator(configuration);
            var localProducts = ReadProducts(connection, imageLocator, visibleFamilyIds, allowOutOfStock: hasSemStockPermission);
            ReadProductsWithoutStockViewRow(connection, localProducts, imageLocator, visibleFamilyIds);
            ReadModifierParentProducts(connection, localProducts, imageLocator, visibleFamilyIds, hasSemStockPermission);
            // Modifier components may legitimately be outside the main POS families.
            ReadModifiers(connection, localProducts);
            products = localProducts;
        }
        var paymentMethods = ReadPaymentMethods(connection);
        // With no user, user?.Level is null, which is not 3, so an empty room list throws. Only a
        // session user with Level 3 gets a catalog without rooms.
        if (rooms.Count == 0 && user?.Level != 3) throw new InvalidOperationException(
            "Não existem salas visíveis/configuradas neste posto. Solicite a verificação ao administrador.");
        return new ErpCatalog(rooms, tables, products, paymentMethods, documentTypes);
    }

    /// <summary>
    /// Reads products for all families (the null set adds no station filter) and includes
    /// out-of-stock and stock-controlled rows. Stock-controlled products then get their stock from
    /// AccessErpOnlineOrderStockReader, which replaces the view's figure.
    /// </summary>
    public IReadOnlyList<Product> ReadSharedProducts()
    {
        using var connection = OpenReadOnlyConnection();
        var imageLocator = new ProductImageLocator(configuration);
        // A null family set makes AddStationFamilyFilter add nothing, so no station visibility
        // applies here.
        const ISet<int>? allFamilies = null;
        var products = ReadProducts(connection, imageLocator, allFamilies, allowOutOfStock: true);
        ReadProductsWithoutStockViewRow(connection, products, imageLocator, allFamilies, includeControlled: true);
        ReadModifierParentProducts(connection, products, imageLocator, allFamilies, allowOutOfStock: true);
        var observedAt = DateTime.UtcNow;
        var onlineStock = new AccessErpOnlineOrderStockReader(configuration);
        var stock = onlineStock.ReadCurrentStock(products);
        // Only stock-controlled products are updated. Sale without stock is then allowed exactly
        // when the fresh stock is positive; for example, stock 0 turns it off and stock 2 turns it
        // on. All of these products share one observation time.
        foreach (var product in products.Where(p => p.ControlsStock))
        {
            product.Stock = stock[product.Id];
            product.AllowsSaleWithoutStock = product.Stock > 0;
            product.StockObservedAtUtc = observedAt;
        }
        // Modifiers are attached after the stock update, over the full list including recipe
        // parents. Component stock still comes from the price view.
        ReadModifiers(connection, products);
        return products;
    }

    public IReadOnlyList<Product> ReadMenuProducts()
    {
        // A current snapshot is returned as it is, with no station, configured-family or stock
        // filtering.
        if (SnapshotClient?.Current is { } snapshot) return snapshot.Products;
        // Otherwise a temporary reader is built with no user and no snapshot, copying only the
        // listed settings and raising ProductLimit to 1000000. Family include/exclude sets,
        // HideProductsWithoutStock and document type ids are not copied to it. The using disposes
        // the temporary reader, which never starts a refresh loop.
        using var catalog = new AccessErpCatalogReader(new ZenvitorErpConfiguration
        {
            CompanyId = configuration.CompanyId,
            CompanyName = configuration.CompanyName,
            DatabasePath = configuration.DatabasePath,
            UserName = configuration.UserName,
            Password = configuration.Password,
            WarehouseId = configuration.WarehouseId,
            ProductLimit = 1000000,
            DefaultProductTypeId = configuration.DefaultProductTypeId,
            DefaultProductCategoryId = configuration.DefaultProductCategoryId,
            ProductImagesDirectory = configuration.ProductImagesDirectory,
            ProductImageExtension = configuration.ProductImageExtension
        });
        return catalog.ReadSharedProducts();
    }

    /// <summary>
    /// Dispose only signals cancellation and does not wait for the loop. A ReadCore already in
    /// progress still finishes and may write the cache once more before the loop ends.
    /// </summary>
    public void Dispose()
    {
        _refreshStop?.Cancel();
        SnapshotClient?.Dispose();
    }

    /// <summary>
    /// Reads the per-company cache settings and returns null when they are disabled. Otherwise it
    /// builds the second directory as "catalog-local/empresa-&lt;CompanyId&gt;" beside the settings
    /// file, and starts the client before returning it.
    /// </summary>
    private static PosCatalogSnapshotClient? OpenSnapshotClient(ZenvitorErpConfiguration configuration)
    {
        var settings = PosCatalogCacheSettingsStore.Read(configuration.CompanyId);
        if (!settings.Enabled) return null;
        var companyKey = LegacyKdsRepository.ResolveOperationalCompanyKey(configuration);
        var repairedFullDirectory = Path.Combine(
            Path.GetDirectoryName(PosCatalogCacheSettingsStore.SettingsPath(configuration.CompanyId))!,
            "catalog-local",
            "empresa-" + configuration.CompanyId);
        var client = new PosCatalogSnapshotClient(
            settings.Directory,
            repairedFullDirectory,
            companyKey,
            configuration.WarehouseId,
            settings.MaxAgeSeconds);
        client.Start();
        return client;
    }

    /// <summary>
    /// Applies the same user-permission or configured-id selection as the catalog build, on a
    /// connection of its own.
    /// </summary>
    public IReadOnlyList<SalesDocumentType> ReadPermittedSalesDocumentTypes()
    {
        using var connection = OpenReadOnlyConnection();
        return ReadSalesDocumentTypes(connection);
    }

    /// <summary>Reads specific products by stable ERP ID.</summary>
    public IReadOnlyList<Product> ReadProductsByIds(IReadOnlyCollection<int> productIds)
    {
        // Keeps at most 200 distinct positive ids, in input order, so later ids beyond 200 are
        // dropped. An empty result returns before any connection opens. Recipe parents and the
        // snapshot are not used here, and HideProductsWithoutStock still applies unless the user
        // may sell without stock.
        var ids = productIds.Where(id => id > 0).Distinct().Take(200).ToArray();
        if (ids.Length == 0) return [];
        using var connection = OpenReadOnlyConnection();
        var visibleFamilyIds = ReadVisibleFamilyIds(connection);
        var hasSemStockPermission = HasSemStockPermission(connection) || ReadSalesDocumentTypes(connection).Any(d => d.StockMovementId == 0);
        var imageLocator = new ProductImageLocator(configuration);
        var products = ReadProducts(connection, imageLocator, visibleFamilyIds, ids, hasSemStockPermission);
        ReadProductsWithoutStockViewRow(connection, products, imageLocator, visibleFamilyIds, ids);
        ReadModifiers(connection, products);
        return products;
    }

    /// <summary>
    /// Every query in this class goes through read-only connections from this factory.
    /// </summary>
    private OdbcConnection OpenReadOnlyConnection() => AccessOdbcConnectionFactory.Open(configuration, readOnly: true);

    /// <summary>
    /// Tries each candidate station name in order. The first name that has any rows in
    /// POSGOURMET_POSTO_SALAS switches the query to the visible rooms joined for that station. If
    /// no candidate has rows, or the count query throws, the unfiltered room list is used.
    /// </summary>
    private static List<Room> ReadRooms(OdbcConnection connection)
    {
        var station = PosWorkstationIdentity.CurrentRoomVisibilityWorkstation;
        var sql = "SELECT ID, SALA, DESCRICAO FROM SALAS ORDER BY SALA";
        try
        {
            foreach (var candidate in PosWorkstationIdentity.CurrentRoomVisibilityCandidates)
            {
                using var count = new OdbcCommand("SELECT Count(*) FROM POSGOURMET_POSTO_SALAS WHERE POSTO=?", connection);
                count.Parameters.Add("@station", OdbcType.VarChar, 100).Value = candidate;
                if (Convert.ToInt32(count.ExecuteScalar()) <= 0) continue;
                station = candidate;
                sql = "SELECT S.ID, S.SALA, S.DESCRICAO FROM SALAS AS S INNER JOIN POSGOURMET_POSTO_SALAS AS V ON S.ID=V.SALA_ID WHERE V.POSTO=? AND V.VISIVEL<>0 ORDER BY S.SALA";
                break;
            }
        }
        catch
        {
            // Without station room visibility every room is shown.
        }
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 20 };
        // The station parameter is bound only when the joined query was chosen, which is detected
        // from its text.
        if (sql.Contains("V.POSTO", StringComparison.Ordinal))
            command.Parameters.Add("@station", OdbcType.VarChar, 100).Value = station;
        using var reader = command.ExecuteReader();
        var rooms = new List<Room>();
        while (reader.Read())
        {
            var name = Text(reader, "SALA");
            // Rooms with blank names are skipped because ReadTables matches tables to rooms by
            // name.
            if (string.IsNullOrWhiteSpace(name)) continue;
            rooms.Add(new Room
            {
                Id = Integer(reader, "ID"),
                Name = name,
                Description = Text(reader, "DESCRICAO")
            });
        }
        return rooms;
    }

    /// <summary>
    /// Tables link to rooms by name, not id, ignoring case under the current culture. When two
    /// rooms share a name, tables take the first room's id.
    /// </summary>
    private static List<DiningTable> ReadTables(OdbcConnection connection, IReadOnlyList<Room> rooms)
    {
        var roomIdsByName = rooms
            .GroupBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Id, StringComparer.CurrentCultureIgnoreCase);
        const string sql = """
SELECT M.ID, M.SALA, M.MESA, M.LUGARES, M.RESERVADA, M.BLOQUEADA
 FROM MESAS AS M
 ORDER BY M.SALA, M.MESA
""";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        var tables = new List<DiningTable>();
        while (reader.Read())
        {
            var roomName = Text(reader, "SALA");
            // Tables whose room is not in the visible list are dropped, so station room visibility
            // also limits tables.
            if (!roomIdsByName.TryGetValue(roomName, out var roomId)) continue;
            tables.Add(new DiningTable
            {
                Id = Integer(reader, "ID"),
                RoomId = roomId,
                RoomName = roomName,
                Name = Text(reader, "MESA"),
                Seats = Integer(reader, "LUGARES"),
                IsReserved = Boolean(reader, "RESERVADA"),
                IsBlocked = Boolean(reader, "BLOQUEADA")
            });
        }
        return tables;
    }

    /// <summary>
    /// Builds the WHERE text from fixed clauses and inlined integer sets. The only placeholders are
    /// the warehouse and then the product ids, and parameters are added in that same order because
    /// ODBC binds by position.
    /// </summary>
    private List<Product> ReadProducts(
        OdbcConnection connection,
        ProductImageLocator imageLocator,
        ISet<int>? visibleFamilyIds,
        IReadOnlyCollection<int>? productIds = null,
        bool allowOutOfStock = false)
    {
        var filters = new List<string>
        {
            "L.DESCONTINUADO=0",
            "PG.UtilizaPOS<>0",
            "Len(Trim(L.DESIGNACAO & ''))>0",
            "L.SUB_UNIDADE_ID=?"
        };
        AddStationFamilyFilter(filters, "L.GRUPO_ID", visibleFamilyIds);
        AddSetFilter(filters, "L.GRUPO_ID", configuration.IncludedFamilies, include: true);
        AddSetFilter(filters, "L.GRUPO_ID", configuration.ExcludedFamilies, include: false);
        AddSetFilter(filters, "L.SUB_GRUPO_ID", configuration.IncludedSubFamilies, include: true);
        AddSetFilter(filters, "L.SUB_GRUPO_ID", configuration.ExcludedSubFamilies, include: false);
        // The out-of-stock filter applies only when configured and the user may not sell without
        // stock. Products that do not move stock, or have a null flag, always pass.
        if (configuration.HideProductsWithoutStock && !allowOutOfStock)
            filters.Add("(L.Stock>0 OR L.MOVIMENTA_STOCK=0 OR L.MOVIMENTA_STOCK Is Null)");

        // When ids are given, the list holds at most 200 values and the TOP limit is omitted.
        // Otherwise ProductLimit caps the query.
        var idList = productIds?.Where(id => id > 0).Distinct().Take(200).ToArray() ?? [];
        if (idList.Length > 0)
            filters.Add("L.ID IN (" + string.Join(",", idList.Select(_ => "?")) + ")");
        string limit = idList.Length == 0 ? $"TOP {configuration.ProductLimit} " : string.Empty;
        string sql = $"""
SELECT {limit}
 L.ID AS ArtigoID, L.ItemSKU AS Codigo, L.Artigo AS LegacyKey, L.DESIGNACAO AS Nome,
 L.GRUPO_ID AS FamiliaID, L.familia AS FamiliaNome, L.SUB_GRUPO_ID AS SubFamiliaID, L.sub_familia AS SubFamiliaNome,
 L.PVP AS Preco, L.taxa AS IVATaxa, L.IVA_ID AS IVAID, L.UN AS Unidade, L.Stock AS Stock,
 L.MOVIMENTA_STOCK AS ControlaStock, L.Opcao_7 AS Favorito, P.OPCAO_5 AS Destaque,
 P.NOME2 AS Nome2, P.NOME2 AS DestinoNome, P.Referencias AS DestinoReferencia, L.ean AS EanBarcode, P.CodigoBarrasStock AS StockBarcode,
 P.CodigoBarrasGrosso AS WholesaleBarcode, P.CodigoBarrasRetalho AS RetailBarcode,
 IIf(L.MOVIMENTA_STOCK<>0 And L.Stock<=0,0,1) AS PermiteVendaSemStock,
 P.comanda_1_print AS Print1,P.comanda_2_print AS Print2,P.comanda_3_print AS Print3,P.comanda_4_print AS Print4,
 P.comanda_1_monitor AS Monitor1,P.comanda_2_monitor AS Monitor2,P.comanda_3_monitor AS Monitor3,P.comanda_4_monitor AS Monitor4
 FROM (PRODUTOS_GRUPOS AS PG INNER JOIN lstArtigosPrecos AS L ON PG.ID=L.GRUPO_ID)
 LEFT JOIN PRODUTOS AS P ON P.ID=L.ID
 WHERE {string.Join(" AND ", filters)}
 ORDER BY L.familia, L.DESIGNACAO
""";
        using var command = new OdbcCommand(sql, connection);
        command.CommandTimeout = 60;
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
        foreach (var id in idList) command.Parameters.Add("@productId", OdbcType.Int).Value = id;
        // One observation time is shared by every product of this read.
        var observedAt = DateTime.UtcNow;
        using var reader = command.ExecuteReader();
        var products = new Dictionary<int, Product>();
        while (reader.Read())
        {
            var id = Integer(reader, "ArtigoID");
            // Rows with non-positive ids are ignored. For a repeated id, the first row is kept
            // unless its code is blank and a later row has one; for example, rows for id 42 with
            // codes "" then "A1" keep the second.
            if (id <= 0) continue;
            var basePrice = Decimal(reader, "Preco");
            var vat = Decimal(reader, "IVATaxa");
            var product = MapProduct(reader, basePrice, vat, imageLocator, observedAt);
            if (!products.TryGetValue(id, out var existing)
                || (string.IsNullOrWhiteSpace(existing.Code) && !string.IsNullOrWhiteSpace(product.Code)))
            {
                // Access can expose duplicated visual rows for the same product when multiple
                // product/group/item links coexist. Use the ERP product id as the stable key so
                // the POS product grid and order-edit lookup cannot receive contradictory products.
                products[id] = product;
            }
        }
        return [.. products.Values];
    }

    // Recipe products: articles that appear as the parent of a PRODUTOS_ASSEMBLAGEM row.
    private void ReadModifierParentProducts(
        OdbcConnection connection,
        ICollection<Product> products,
        ProductImageLocator imageLocator,
        ISet<int>? visibleFamilyIds,
        bool allowOutOfStock = false)
    {
        // Unlike ReadProducts, this query applies only the station family filter, has no
        // blank-name check and no TOP limit. Recipe parents therefore appear even in configured
        // excluded families, as long as the station can see the family.
        var filters = new List<string>
        {
            "L.DESCONTINUADO=0",
            "PG.UtilizaPOS<>0",
            "L.SUB_UNIDADE_ID=?",
            "L.Artigo IN (SELECT ArtigoPai FROM PRODUTOS_ASSEMBLAGEM)"
        };
        AddStationFamilyFilter(filters, "L.GRUPO_ID", visibleFamilyIds);
        if (configuration.HideProductsWithoutStock && !allowOutOfStock)
            filters.Add("(L.Stock>0 OR L.MOVIMENTA_STOCK=0 OR L.MOVIMENTA_STOCK Is Null)");
        const string baseSql = """
SELECT
 L.ID AS ArtigoID, L.ItemSKU AS Codigo, L.Artigo AS LegacyKey, L.DESIGNACAO AS Nome,
 L.GRUPO_ID AS FamiliaID, L.familia AS FamiliaNome, L.SUB_GRUPO_ID AS SubFamiliaID, L.sub_familia AS SubFamiliaNome,
 L.PVP AS Preco, L.taxa AS IVATaxa, L.IVA_ID AS IVAID, L.UN AS Unidade, L.Stock AS Stock,
 L.MOVIMENTA_STOCK AS ControlaStock, L.Opcao_7 AS Favorito, P.OPCAO_5 AS Destaque,
 P.NOME2 AS Nome2, P.NOME2 AS DestinoNome, P.Referencias AS DestinoReferencia, L.ean AS EanBarcode, P.CodigoBarrasStock AS StockBarcode,
 P.CodigoBarrasGrosso AS WholesaleBarcode, P.CodigoBarrasRetalho AS RetailBarcode,
 IIf(L.MOVIMENTA_STOCK<>0 And L.Stock<=0,0,1) AS PermiteVendaSemStock,
 P.comanda_1_print AS Print1,P.comanda_2_print AS Print2,P.comanda_3_print AS Print3,P.comanda_4_print AS Print4,
 P.comanda_1_monitor AS Monitor1,P.comanda_2_monitor AS Monitor2,P.comanda_3_monitor AS Monitor3,P.comanda_4_monitor AS Monitor4
 FROM (PRODUTOS_GRUPOS AS PG INNER JOIN lstArtigosPrecos AS L ON PG.ID=L.GRUPO_ID)
 LEFT JOIN PRODUTOS AS P ON P.ID=L.ID
 WHERE {0}
 ORDER BY L.DESIGNACAO
""";

        // The filters are inserted in place of {0} in the SQL template.
        var sql = string.Format(baseSql, string.Join(" AND ", filters));
        var existingIds = products.Select(x => x.Id).ToHashSet();
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        command.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
        var observedAt = DateTime.UtcNow;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = Integer(reader, "ArtigoID");
            // HashSet.Add returns false for ids already in the list, so products from earlier
            // steps win and repeated rows of this query are dropped.
            if (id <= 0 || !existingIds.Add(id)) continue;
            var basePrice = Decimal(reader, "Preco");
            var vat = Decimal(reader, "IVATaxa");
            products.Add(MapProduct(reader, basePrice, vat, imageLocator, observedAt));
        }
    }

    // Adds POS products that are missing from the price/stock view, read from lstArtigosGeral.
    // Unless controlled products are included, only products that do not move stock are added.
    private void ReadProductsWithoutStockViewRow(
        OdbcConnection connection,
        ICollection<Product> products,
        ProductImageLocator images,
        ISet<int>? visibleFamilyIds,
        IReadOnlyCollection<int>? productIds = null,
        bool includeControlled = false)
    {
        // Reads from the general article view joined to PRODUTOS, with stock fixed at 0. Sale
        // without stock is allowed only when the product does not move stock.
        var filters = new List<string>
        {
            "G.DESCONTINUADO=0",
            "PG.UtilizaPOS<>0",
            "Len(Trim(G.DESIGNACAO & ''))>0",
            "G.SUB_UNIDADE_ID=?"
        };
        // By default only products that do not move stock are added here. ReadSharedProducts turns
        // this off so that stock-controlled products missing from the price view are included as
        // well.
        if (!includeControlled)
            filters.Add("(P.MOVIMENTA_STOCK=0 OR P.MOVIMENTA_STOCK Is Null)");
        AddStationFamilyFilter(filters, "G.GRUPO_ID", visibleFamilyIds);
        AddSetFilter(filters, "G.GRUPO_ID", configuration.IncludedFamilies, include: true);
        AddSetFilter(filters, "G.GRUPO_ID", configuration.ExcludedFamilies, include: false);
        AddSetFilter(filters, "G.SUB_GRUPO_ID", configuration.IncludedSubFamilies, include: true);
        AddSetFilter(filters, "G.SUB_GRUPO_ID", configuration.ExcludedSubFamilies, include: false);
        // Unlike ReadProducts, non-positive ids are not removed here. ReadProductsByIds passes an
        // already trimmed list.
        var idList = productIds?.Distinct().Take(200).ToArray() ?? [];
        if (idList.Length > 0)
            filters.Add("G.ID IN (" + string.Join(",", idList.Select(_ => "?")) + ")");
        string sql = $"""
SELECT TOP {configuration.ProductLimit}
 G.ID AS ArtigoID, G.Artigo AS Codigo, G.Artigo AS LegacyKey, G.DESIGNACAO AS Nome,
 G.GRUPO_ID AS FamiliaID,G.familia AS FamiliaNome,G.SUB_GRUPO_ID AS SubFamiliaID,G.sub_familia AS SubFamiliaNome,
 G.PVP AS Preco, IVA.Taxa AS IVATaxa,G.IVA_ID AS IVAID,G.UnStock AS Unidade,0 AS Stock,P.MOVIMENTA_STOCK AS ControlaStock,
 G.OPCAO_7 AS Favorito,P.OPCAO_5 AS Destaque,P.NOME2 AS Nome2,P.NOME2 AS DestinoNome,P.Referencias AS DestinoReferencia,
 G.EAN AS EanBarcode,P.CodigoBarrasStock AS StockBarcode,P.CodigoBarrasGrosso AS WholesaleBarcode,
 P.CodigoBarrasRetalho AS RetailBarcode,IIf(P.MOVIMENTA_STOCK<>0,0,1) AS PermiteVendaSemStock,
 P.comanda_1_print AS Print1,P.comanda_2_print AS Print2,P.comanda_3_print AS Print3,P.comanda_4_print AS Print4,
 P.comanda_1_monitor AS Monitor1,P.comanda_2_monitor AS Monitor2,P.comanda_3_monitor AS Monitor3,P.comanda_4_monitor AS Monitor4
 FROM ((lstArtigosGeral AS G INNER JOIN PRODUTOS AS P ON P.ID=G.ID)
 INNER JOIN PRODUTOS_GRUPOS AS PG ON PG.ID=G.GRUPO_ID) INNER JOIN Facturas_IVA_isencao AS IVA ON IVA.ID=G.IVA_ID
 WHERE {string.Join(" AND ", filters)} ORDER BY G.FAMILIA,G.DESIGNACAO
""";
        // Prices follow the station warehouse's stock origin.
        using var warehouse = new OdbcCommand("SELECT OrigemStock FROM SUB_UNIDADES WHERE ID=?", connection);
        // The first placeholder, SUB_UNIDADE_ID, is bound to the price origin, not directly to the
        // warehouse.
        warehouse.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
        var origin = warehouse.ExecuteScalar();
        // A null, DBNull or zero origin falls back to the warehouse id. For example, warehouse 2
        // with OrigemStock 1 reads prices for sub-unit 1.
        var priceOrigin = origin is null or DBNull ? configuration.WarehouseId : Convert.ToInt32(origin);
        if (priceOrigin == 0) priceOrigin = configuration.WarehouseId;
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 60 };
        command.Parameters.Add("@priceOrigin", OdbcType.Int).Value = priceOrigin;
        foreach (var productId in idList) command.Parameters.Add("@id", OdbcType.Int).Value = productId;
        using var reader = command.ExecuteReader();
        var existing = products.Select(p => p.Id).ToHashSet();
        while (reader.Read())
        {
            var id = Integer(reader, "ArtigoID");
            // Counts products from earlier steps toward ProductLimit. Once the list is full, the
            // remaining rows are read but skipped.
            if (id <= 0 || existing.Contains(id) || products.Count >= configuration.ProductLimit) continue;
            products.Add(MapProduct(reader, Decimal(reader, "Preco"), Decimal(reader, "IVATaxa"), images, DateTime.UtcNow));
            existing.Add(id);
        }
    }

    /// <summary>
    /// The gross price is the base price times (1 + VAT/100), rounded by Money.Round; base 10 at
    /// 23% gives 12.30. A blank unit becomes "UN". The image lookup tries the legacy key, then the
    /// code, then the name. Printer and monitor slots list the numbers 1–4 whose flag is set; for
    /// example, Print1 and Print3 set give [1, 3].
    /// </summary>
    private Product MapProduct(OdbcDataReader reader, decimal basePrice, decimal vat, ProductImageLocator imageLocator, DateTime observedAtUtc) => new()
    {
        Id = Integer(reader, "ArtigoID"),
        Code = Text(reader, "Codigo"),
        LegacyKey = Text(reader, "LegacyKey"),
        Name = Text(reader, "Nome"),
        SecondaryName = Text(reader, "Nome2"),
        FamilyId = Integer(reader, "FamiliaID"),
        FamilyName = Text(reader, "FamiliaNome"),
        SubFamilyId = Integer(reader, "SubFamiliaID"),
        SubFamilyName = Text(reader, "SubFamiliaNome"),
        Reference = Text(reader, "DestinoReferencia"),
        EanBarcode = Text(reader, "EanBarcode"),
        StockBarcode = Text(reader, "StockBarcode"),
        WholesaleBarcode = Text(reader, "WholesaleBarcode"),
        RetailBarcode = Text(reader, "RetailBarcode"),
        ImagePath = imageLocator.Find(Text(reader, "LegacyKey"), Text(reader, "Codigo"), Text(reader, "Nome")),
        GrossPrice = Money.Round(basePrice * (1m + vat / 100m)),
        VatRate = vat,
        VatId = Integer(reader, "IVAID"),
        Unit = string.IsNullOrWhiteSpace(Text(reader, "Unidade")) ? "UN" : Text(reader, "Unidade"),
        Stock = Decimal(reader, "Stock"),
        StockWarehouseId = configuration.WarehouseId,
        StockObservedAtUtc = observedAtUtc,
        ControlsStock = Boolean(reader, "ControlaStock"),
        AllowsSaleWithoutStock = Boolean(reader, "PermiteVendaSemStock"),
        IsAvailable = true,
        IsFavorite = Boolean(reader, "Favorito"),
        IsHighlighted = Boolean(reader, "Destaque"),
        ProductionDestination = (Text(reader, "DestinoNome") + " " + Text(reader, "DestinoReferencia")).Trim(),
        HasExplicitProductionRouting = true,
        CommandPrinterSlots = Enumerable.Range(1, 4)
            .Where(slot => Boolean(reader, $"Print{slot}"))
            .ToList(),
        KdsMonitorSlots = Enumerable.Range(1, 4)
            .Where(slot => Boolean(reader, $"Monitor{slot}"))
            .ToList()
    };

    /// <summary>
    /// ERP modifiers are assigned to product recipes in PRODUTOS_ASSEMBLAGEM.
    /// </summary>
    private void ReadModifiers(OdbcConnection connection, IReadOnlyList<Product> products)
    {
        // Builds three lookups (codes in PRODUTOS, priced components for this warehouse, and
        // loaded products by key), then walks the assembly rows and appends a modifier to each
        // parent product found. All modifiers from one call share a single observation time.
        var observedAtUtc = DateTime.UtcNow;
        // Maps PRODUTOS.CODIGO to its id, stock flag and sale unit factor, where a factor of zero
        // or less becomes 1. Matching ignores case, and a later row with the same code overwrites
        // an earlier one.
        var modifierLinks = new Dictionary<string, (int Id, bool Moves, decimal UnitFactor)>(StringComparer.OrdinalIgnoreCase);
        using (var links = new OdbcCommand("SELECT ID,CODIGO,MOVIMENTA_STOCK,UnidadeVendaF FROM PRODUTOS", connection))
        using (var reader = links.ExecuteReader())
        {
            while (reader.Read())
            {
                modifierLinks[Text(reader, "CODIGO")] = (
                    Integer(reader, "ID"),
                    Boolean(reader, "MOVIMENTA_STOCK"),
                    Decimal(reader, "UnidadeVendaF") > 0 ? Decimal(reader, "UnidadeVendaF") : 1m);
            }
        }

        // Components from the price view for this warehouse, keyed by ARTIGO under
        // case-insensitive current-culture matching. Blank keys are skipped, and a later duplicate
        // key overwrites an earlier one.
        var componentsByKey = new Dictionary<string, (int ProductId, string Code, string Name, string Unit, decimal PriceBase, decimal Vat, decimal Stock)>(StringComparer.CurrentCultureIgnoreCase);
        using (var components = new OdbcCommand(
            """
SELECT ID AS ProductID, ARTIGO, ItemSKU AS Codigo,
 DESIGNACAO, UN AS Unidade, PVP AS PrecoBase, taxa AS IVATaxa, Stock
 FROM lstArtigosPrecos
 WHERE SUB_UNIDADE_ID=?
""", connection)
        { CommandTimeout = 30 })
        {
            components.Parameters.Add("@warehouse", OdbcType.Int).Value = configuration.WarehouseId;
            using var reader = components.ExecuteReader();
            while (reader.Read())
            {
                var key = Text(reader, "ARTIGO");
                if (!string.IsNullOrWhiteSpace(key))
                    componentsByKey[key] = (Integer(reader, "ProductID"), Text(reader, "Codigo"), Text(reader, "DESIGNACAO"), Text(reader, "Unidade"), Decimal(reader, "PrecoBase"), Decimal(reader, "IVATaxa"), Decimal(reader, "Stock"));
            }
        }
        // Each product is indexed under both its Code and its LegacyKey. When two products share a
        // key, the first one in the list keeps it.
        var productsByKey = products
            .SelectMany(x => new[] { x.Code, x.LegacyKey }
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Select(key => (Key: key, Product: x)))
            .GroupBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Product, StringComparer.CurrentCultureIgnoreCase);

        {
            using var command = new OdbcCommand(
                """
SELECT A.ID AS AssemblagemID, A.ArtigoPai, A.Artigo,
 A.Descricao, A.Quant, A.MostrarNoDocumento, A.MostrarValor, A.MOVIMENTA_STK,
 A.PermiteRemover, A.PVP_STK
 FROM PRODUTOS_ASSEMBLAGEM AS A
 ORDER BY A.ID
""", connection)
            {
                CommandTimeout = 30
            };
        // Keep one modifier per stable ERP assembly ID.
        using var reader = command.ExecuteReader();
        // Tracks the assembly ids already turned into modifiers, so each id yields one modifier.
        var emittedAssemblies = new HashSet<int>();
        while (reader.Read())
                {
                    var assemblyId = Integer(reader, "AssemblagemID");
                    if (!emittedAssemblies.Add(assemblyId)) continue;
                    // Modifiers attach only to parents present in the given product list. Rows
                    // whose parent was not loaded are skipped.
                    var target = productsByKey.GetValueOrDefault(Text(reader, "ArtigoPai"));
                    if (target is null) continue;
                    // A missing component gives the default tuple, with ProductId 0 and null
                    // strings. A missing code gives a link with Id 0 and Moves false.
                    var component = componentsByKey.GetValueOrDefault(Text(reader, "Artigo"));
                    var linked = modifierLinks.GetValueOrDefault(Text(reader, "Artigo"));
                    var linkedProduct = productsByKey.GetValueOrDefault(Text(reader, "Artigo"));
                    // VAT comes from the component when found, else from the matching loaded
                    // product, else 0.
                    var vatRate = component.ProductId > 0 ? component.Vat : linkedProduct?.VatRate ?? 0m;
                    var priceSpecificToDocument = Decimal(reader, "PVP_STK");
                    // Without a component, the base price is derived back from the linked
                    // product's gross price; gross 12.30 at 23% gives 10.
                    var priceBase = component.ProductId > 0 ? component.PriceBase : (linkedProduct?.GrossPrice ?? 0m) / (1m + vatRate / 100m);
                    var description = Text(reader, "Descricao");
                    // A blank assembly description falls back to the component name, then the
                    // linked product's name, then empty.
                    if (string.IsNullOrWhiteSpace(description))
                        description = component.Name ?? linkedProduct?.Name ?? string.Empty;
                    // The modifier's product id is the component id, or the PRODUTOS id when there
                    // is no component. It is 0 when neither exists.
                    target.Modifiers.Add(new ProductModifier
                    {
                        Id = assemblyId,
                        ProductId = component.ProductId > 0 ? component.ProductId : linked.Id,
                        Code = !string.IsNullOrWhiteSpace(component.Code) ? component.Code : Text(reader, "Artigo"),
                        Description = description,
                        Unit = !string.IsNullOrWhiteSpace(component.Unit) ? component.Unit : linkedProduct?.Unit ?? "UN",
                        QuantityPerUnit = Math.Max(Decimal(reader, "Quant"), .0001m),
                        StockUnitFactor = linked.UnitFactor > 0 ? linked.UnitFactor : 1m,
                        Stock = component.Stock,
                        StockObservedAtUtc = observedAtUtc,
                        GrossPrice = priceSpecificToDocument > 0 ? priceSpecificToDocument : Money.Round(priceBase * (1m + vatRate / 100m)),
                        VatRate = vatRate,
                        IsOptional = Boolean(reader, "PermiteRemover"),
                        ShowOnDocument = Boolean(reader, "MostrarNoDocumento"),
                        ShowValue = Boolean(reader, "MostrarValor"),
                        MovesStock = Boolean(reader, "MOVIMENTA_STK") && linked.Moves
                    });
                }
        }
    }

    /// <summary>
    /// An empty set adds nothing. Otherwise the sorted values are inlined as integers; for example,
    /// include {9,4} on L.GRUPO_ID adds "L.GRUPO_ID IN (4,9)".
    /// </summary>
    private static void AddSetFilter(List<string> where, string field, ISet<int> values, bool include)
    {
        if (values.Count == 0) return;
        where.Add($"{field} {(include ? "IN" : "NOT IN")} ({string.Join(",", values.OrderBy(x => x))})");
    }

    /// <summary>
    /// A null set adds no clause. An empty set adds "1=0", which matches no rows, so a station
    /// whose families are all hidden gets no products.
    /// </summary>
    private static void AddStationFamilyFilter(List<string> where, string field, ISet<int>? visibleFamilyIds)
    {
        if (visibleFamilyIds is null) return;
        where.Add(visibleFamilyIds.Count == 0
            ? "1=0"
            : $"{field} IN ({string.Join(",", visibleFamilyIds.OrderBy(x => x))})");
    }

    /// <summary>
    /// The first candidate station with any rows wins, even when none of its families are visible,
    /// which yields an empty set. When no candidate has rows, or the query raises OdbcException,
    /// null is returned and all families are shown. Other exceptions propagate.
    /// </summary>
    private static ISet<int>? ReadVisibleFamilyIds(OdbcConnection connection)
    {
        try
        {
            foreach (var station in PosWorkstationIdentity.CurrentRoomVisibilityCandidates)
            {
                using var command = new OdbcCommand("SELECT FAMILIA_ID, VISIVEL FROM POSGOURMET_POSTO_FAMILIAS WHERE POSTO=?", connection);
                command.Parameters.Add("@station", OdbcType.VarChar, 100).Value = station;
                using var reader = command.ExecuteReader();
                var ids = new HashSet<int>();
                var found = false;
                while (reader.Read()) { found = true; if (Boolean(reader, "VISIVEL")) ids.Add(Integer(reader, "FAMILIA_ID")); }
                if (found) return ids;
            }
        }
        catch (OdbcException) { }
        return null;
    }

    /// <summary>
    /// Only methods usable for receipts with a non-empty TIPO are read, with the NU ledger code
    /// sorted ahead of the others.
    /// </summary>
    private static List<PaymentMethod> ReadPaymentMethods(OdbcConnection connection)
    {
        const string sql = """
SELECT ID, TIPO, DESCRICAO, Rubrica, ContaCorrente, Banco, BancoID, BancoIDConta,
 Pagamentos, Recebimentos, PontosValor, Moeda
 FROM PAGAMENTOS_MODO
 WHERE Recebimentos<>0 AND Len(TIPO & '')>0
 ORDER BY IIf(Rubrica='NU',0,1), TIPO
""";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        var methods = new List<PaymentMethod>();
        while (reader.Read()) methods.Add(new PaymentMethod
        {
            Id = Integer(reader, "ID"),
            Type = Text(reader, "TIPO"),
            Description = Text(reader, "DESCRICAO"),
            LedgerCode = Text(reader, "Rubrica"),
            IsCurrentAccount = Boolean(reader, "ContaCorrente"),
            IsBank = Boolean(reader, "Banco"),
            BankId = Integer(reader, "BancoID"),
            BankAccountId = Integer(reader, "BancoIDConta"),
            SupportsPayments = Boolean(reader, "Pagamentos"),
            SupportsReceipts = Boolean(reader, "Recebimentos"),
            PointsPerCurrencyUnit = Decimal(reader, "PontosValor"),
            Currency = Text(reader, "Moeda")
        });
        // When no rows qualify, the list falls back to a single method with Id 1 and ledger code
        // NU that supports both receipts and payments.
        if (methods.Count == 0) methods.Add(new PaymentMethod { Id = 1, Type = "Numerário", LedgerCode = "NU", SupportsReceipts = true, SupportsPayments = true });
        return methods;
    }

    // With a user session, document types follow the user's document permissions.
    // Without one, the configured document type ids are used, falling back to FR (id 5).
    private List<SalesDocumentType> ReadSalesDocumentTypes(OdbcConnection connection)
    {
        // The presence of a user session alone selects the permission path. The configured ids
        // below are used only without a session.
        var userCanConfigureDocuments = user is not null;
        var userActions = userCanConfigureDocuments
            ? ReadDocumentPermissionActions(connection, user!.ProfileId)
            : null;
        const string sql = """
SELECT ID, TIPO, DESCRICAO, LiquidacaoObrigatoria, Financeiro, ContaCorrente,
 QuantidadeNegativa, ValorTotalNegativo, DescontoMax, SAFTInvoiceType, SAFTSourceDocuments,
 DocLiquidacao, NivelAutorizacao, FINANCEIRO_TIPO_ID, TrataComissao, TipoDocComissao,
 Conta, Diario, Conta_ID, MOVIMENTO_ID
 FROM FACTURAS_TIPO ORDER BY DESCRICAO, FINANCEIRO_TIPO_ID
""";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        using var reader = command.ExecuteReader();
        // With no configured ids, the set defaults to id 5.
        var configuredIds = configuration.SalesDocumentTypeIds.Count > 0
            ? configuration.SalesDocumentTypeIds.ToHashSet()
            : new HashSet<int> { 5 };
        var types = new List<SalesDocumentType>();
        var salesDocumentGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SalesInvoices", "FE", "InternalDocuments"
        };
        var documentPrintTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PC", "VD", "FR", "FT", "TV"
        };
        while (reader.Read())
        {
            var id = Integer(reader, "ID");
            var abbreviation = Text(reader, "TIPO");
            if (userCanConfigureDocuments)
            {
                // A user sees a type only if all of these hold: an "add" grant exists for its
                // TIPO; its authorisation level does not exceed the user's level;
                // FINANCEIRO_TIPO_ID is -1; its SAF-T source group and invoice type are in the
                // sets above; and it is not a settlement document.
                if (!userActions!.TryGetValue(abbreviation, out var actions)
                    || !actions.Contains("add")
                    || Integer(reader, "NivelAutorizacao") > user!.Level
                    || Integer(reader, "FINANCEIRO_TIPO_ID") != -1
                    || !salesDocumentGroups.Contains(Text(reader, "SAFTSourceDocuments"))
                    || !documentPrintTypes.Contains(Text(reader, "SAFTInvoiceType"))
                    || Boolean(reader, "DocLiquidacao")) continue;
            }
            else if (!configuredIds.Contains(id)) continue;
            var type = new SalesDocumentType
            {
                Id = id,
                Abbreviation = abbreviation,
                Description = Text(reader, "DESCRICAO"),
                RequiresSettlement = Boolean(reader, "LiquidacaoObrigatoria"),
                IsFinancial = Boolean(reader, "Financeiro"),
                StockMovementId = Integer(reader, "MOVIMENTO_ID"),
                IsCurrentAccount = Boolean(reader, "ContaCorrente"),
                AllowsNegativeQuantity = Boolean(reader, "QuantidadeNegativa"),
                AllowsNegativeTotal = Boolean(reader, "ValorTotalNegativo"),
                MaximumDiscountPercent = Decimal(reader, "DescontoMax"),
                SaftInvoiceType = Text(reader, "SAFTInvoiceType"),
                SaftSourceDocument = Text(reader, "SAFTSourceDocuments"),
                HandlesParticipation = Boolean(reader, "TrataComissao"),
                ParticipationDocumentTypeId = Integer(reader, "TipoDocComissao"),
                ParticipationLedgerCode = Text(reader, "Conta"),
                ParticipationPaymentMethodId = Integer(reader, "Diario"),
                ParticipationDestinationAccountId = Integer(reader, "Conta_ID")
            };
            // ERP document-level authorisation keys are independent from
            // the backend FACTURAS_TIPO.NivelAutorizacao. Their absence stays
            // false, so missing grants cannot expose a privileged action.
            if (userActions is not null && userActions.TryGetValue(abbreviation, out var documentActions))
            {
                // Action names match case-insensitively, because each action set uses
                // OrdinalIgnoreCase.
                type.CanIgnoreStock = documentActions.Contains("SemStock");
                type.CanRemoveLines = documentActions.Contains("RemoverLinhas");
                type.CanChangeQuantity = documentActions.Contains("quantidade");
                type.CanChangePrice = documentActions.Contains("preco");
                type.CanChangeDiscount = documentActions.Contains("desconto");
                // Any one of three action names grants tax-rate changes.
                type.CanChangeTaxRate = documentActions.Contains("taxa") || documentActions.Contains("iva") || documentActions.Contains("imposto");
                type.CanChangeDescription = documentActions.Contains("designacao");
                type.CanSplitAccount = documentActions.Contains("DividirConta");
                type.CanMergeAccounts = documentActions.Contains("JuntarContas");
                type.CanTransferItems = documentActions.Contains("TransferirItens");
                type.CanChangeTable = documentActions.Contains("TrocarMesa");
            }
            types.Add(type);
        }
        // The FR fallback applies only without a user. With a user, no granted type leaves the
        // list empty, so no stock permission is derived from document types.
        if (!userCanConfigureDocuments && types.Count == 0) types.Add(new SalesDocumentType
        {
            Id = 5, Abbreviation = "FR", Description = "Factura/Recibo", IsFinancial = true, RequiresSettlement = true, SaftInvoiceType = "FR"
        });
        return types;
    }

    // Permission model: user -> profile -> Navegador_Permissoes
    // -> FACTURAS_TIPO.TIPO. The key format is DocTipo;<tipo>;<acção>.
    private static Dictionary<string, HashSet<string>> ReadDocumentPermissionActions(OdbcConnection connection, int profileId)
    {
        // A row counts as a grant when Permite is nonzero or null. DISTINCT removes repeated keys.
        const string sql = "SELECT DISTINCT Chave FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Permite<>0 OR Permite Is Null)";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 30 };
        command.Parameters.Add("@profile", OdbcType.Int).Value = profileId;
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            // Segments are trimmed before use; for example, "DocTipo; FR ;add" adds "add" under
            // "FR". Only the third segment is kept, so "DocTipo;FR;SemStock;x" records "SemStock".
            // Keys with fewer than three segments, a blank segment or another prefix are skipped.
            var parts = Text(reader, "Chave").Split(';').Select(entry => entry.Trim()).ToArray();
            if (parts.Length < 3 || !parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(parts[1]) || string.IsNullOrWhiteSpace(parts[2])) continue;
            if (!result.TryGetValue(parts[1], out var actions)) result[parts[1]] = actions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            actions.Add(parts[2]);
        }
        return result;
    }

    private bool HasSemStockPermission(OdbcConnection connection)
    {
        // Without a user the permission is never granted here.
        if (user is null) return false;
        const string sql = "SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Chave Like ? OR Chave Like ?) AND (Permite<>0 OR Permite Is Null)";
        using var command = new OdbcCommand(sql, connection) { CommandTimeout = 20 };
        command.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
        // The two LIKE patterns match SemStock as the third segment for any document type, whether
        // or not more segments follow.
        command.Parameters.Add("@key", OdbcType.VarChar, 255).Value = "DocTipo;%;SemStock;%";
        command.Parameters.Add("@exactKey", OdbcType.VarChar, 255).Value = "DocTipo;%;SemStock";
        return Convert.ToInt32(command.ExecuteScalar() ?? 0) > 0;
    }

    /// <summary>
    /// Turns DBNull into null, so the typed readers below can apply their defaults.
    /// </summary>
    private static object? Value(OdbcDataReader reader, string name)
    {
        var value = reader[name];
        return value is DBNull ? null : value;
    }
    /// <summary>
    /// Null becomes an empty string, and other values are trimmed.
    /// </summary>
    private static string Text(OdbcDataReader reader, string name) => Convert.ToString(Value(reader, name))?.Trim() ?? string.Empty;
    private static int Integer(OdbcDataReader reader, string name)
    {
        var value = Value(reader, name);
        // GUID columns are reduced to a non-negative int built from their first four bytes, and a
        // result of 0 becomes 1. Null becomes 0.
        if (value is Guid guid)
        {
            var id = BitConverter.ToInt32(guid.ToByteArray(), 0) & int.MaxValue;
            return id == 0 ? 1 : id;
        }
        return Convert.ToInt32(value ?? 0);
    }

    /// <summary>
    /// Null becomes 0.
    /// </summary>
    private static decimal Decimal(OdbcDataReader reader, string name) => Convert.ToDecimal(Value(reader, name) ?? 0m);
    private static bool Boolean(OdbcDataReader reader, string name)
    {
        var value = Value(reader, name);
        if (value is null) return false;
        // Null is false and a bool is returned as is. Text that parses as a number is true when
        // nonzero, so "-1" is true. Any other text is true only for "true", "yes" or "sim",
        // ignoring case.
        return value is bool flag ? flag : decimal.TryParse(Convert.ToString(value), out var number) ? number != 0m : string.Equals(Convert.ToString(value), "true", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(value), "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(value), "sim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Indexes image files once per construction, so each catalog build scans the folders again.
    /// </summary>
    private sealed class ProductImageLocator
    {
        private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp"];
        private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);

        public ProductImageLocator(ZenvitorErpConfiguration configuration)
        {
            // Scans the configured folder and a sibling "Artigos" folder, skipping folders that do
            // not exist and scanning a shared path only once.
            foreach (var directory in new[]
            {
                configuration.ProductImagesDirectory,
                Path.Combine(Path.GetDirectoryName(configuration.ProductImagesDirectory) ?? string.Empty, "Artigos")
            }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Files are sorted newest first, and TryAdd keeps the first entry per name, so
                    // the newest file wins when names collide. An IO or access error skips the
                    // rest of that folder without failing the catalog build.
                    using var enumerator = Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                        .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var file = enumerator.Current;
                        var name = Path.GetFileNameWithoutExtension(file);
                        // Each file is stored under its raw name and its normalized name; for
                        // example, "Café Duplo.png" is stored under "Café Duplo" and "CAFEDUPLO".
                        _files.TryAdd(name, file);
                        _files.TryAdd(Normalize(name), file);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Tries each non-blank key in order, first trimmed and then normalized, and returns the
        /// first match. It returns an empty string when nothing matches.
        /// </summary>
        public string Find(params string[] keys)
        {
            foreach (var key in keys.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                if (_files.TryGetValue(key.Trim(), out var path) || _files.TryGetValue(Normalize(key), out path)) return path;
            }
            return string.Empty;
        }

        /// <summary>
        /// Decomposes accented letters, drops combining marks and every non-alphanumeric character,
        /// and uppercases invariantly, so names that differ only in accents, spacing, punctuation
        /// or case meet.
        /// </summary>
        private static string Normalize(string value)
        {
            var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
            var chars = new System.Text.StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                    chars.Append(char.ToUpperInvariant(ch));
            }
            return chars.ToString();
        }
    }
}
