/*
 * Reads and writes ERP price lists in the Access database over ODBC. ReadLists works out which
 * warehouses of the configured warehouse's unit the profile may see, and which of them it may add
 * to or edit. RequireList uses it as the access check in every public operation. Reads fall back
 * from a list's own PRODUTOS_PRECOS row to its price source. Saves and rollbacks first ensure the
 * history table exists, then check the article permission and the list rights in one transaction,
 * write the net prices and record or consume a history row. Gross and Net convert between the
 * stored net prices and the VAT-inclusive prices shown to the user.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Listas de preços do Zenvitor ERP: cada armazém (SUB_UNIDADES) da empresa é uma lista; sem linha própria em
/// PRODUTOS_PRECOS, o artigo segue o preço do armazém de origem (SUB_UNIDADES.OrigemStock). Os preços são guardados
/// sem IVA (PVP1..PVP3, UMs 1/2/3) e apresentados com IVA. Cada gravação do POS deixa um ponto de rollback em
/// POSGOURMET_PRECOS_HISTORICO. As permissões por armazém são as chaves Armazem;{id};view|add|edit do perfil.
/// </summary>
public sealed class AccessErpPriceListManager
{
    private const string HistoryTable = "POSGOURMET_PRECOS_HISTORICO";
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpPriceListManager(ZenvitorErpConfiguration configuration) => _configuration = configuration;

    public IReadOnlyList<ErpPriceList> ReadPriceLists(int profileId)
    {
        using var c = OpenConnection(readOnly: true);
        // Counts are requested only here, for the list overview.
        return ReadLists(c, null, profileId, withCounts: true);
    }

    /// <summary>Preço com IVA na UM 1 de cada artigo com preço na lista (linha própria ou do armazém de origem).</summary>
    public IReadOnlyDictionary<int, decimal> ReadBaseGrossPrices(int listId, int profileId)
    {
        using var c = OpenConnection(readOnly: true);
        // Throws when the list does not exist or is not visible to the profile.
        var list = RequireList(c, null, listId, profileId);
        // Rows of the list and of its source are read ordered by ID, so a later row for the same
        // product overwrites an earlier one. A missing VAT rate reads as 0.
        using var cmd = Command("""
            SELECT R.PRODUTO_ID, R.SUB_UNIDADE_ID, R.PVP1, IVA.Taxa
             FROM (PRODUTOS_PRECOS AS R INNER JOIN PRODUTOS AS P ON P.ID=R.PRODUTO_ID) LEFT JOIN Facturas_IVA_isencao AS IVA ON IVA.ID=P.IMPOSTO_ID
             WHERE R.SUB_UNIDADE_ID=? OR R.SUB_UNIDADE_ID=?
             ORDER BY R.ID
            """, c, null, list.PriceSourceId, list.Id);
        using var r = cmd.ExecuteReader();
        var own = new Dictionary<int, decimal>();
        var inherited = new Dictionary<int, decimal>();
        while (r.Read())
            (Integer(r, 1) == list.Id ? own : inherited)[Integer(r, 0)] = Gross(Decimal(r, 2), Decimal(r, 3));
        // Own prices override inherited ones: source 10.00 and own 12.00 give 12.00, and a product
        // priced only in the source keeps the source price.
        foreach (var item in own) inherited[item.Key] = item.Value;
        // Products whose gross UM 1 price is zero or less are left out.
        return inherited.Where(x => x.Value > 0).ToDictionary(x => x.Key, x => x.Value);
    }

    public ErpProductListPrice ReadProductPrice(int productId, int listId, int profileId)
    {
        using var c = OpenConnection(readOnly: true);
        var list = RequireList(c, null, listId, profileId);
        var product = ReadProduct(c, null, productId);
        var row = ReadPriceRow(c, null, productId, list.Id);
        // The source row is used only when the list has no own row and its source is a different
        // warehouse.
        var source = row ?? (list.PriceSourceId != list.Id ? ReadPriceRow(c, null, productId, list.PriceSourceId) : null);
        // The own-row flag comes from the list's row alone; a missing row gives gross prices of 0.
        return new ErpProductListPrice(productId, product.Code, product.Name, product.VatRate, list.Id, list.Name,
            list.PriceSourceId, row is not null, product.Unit1, product.Unit2, product.Unit3, product.Factor2, product.Factor3,
            Gross(source?.Net1 ?? 0, product.VatRate), Gross(source?.Net2 ?? 0, product.VatRate), Gross(source?.Net3 ?? 0, product.VatRate),
            row?.ChangedAt);
    }

    /// <summary>Grava os três preços com IVA do artigo na lista e guarda os anteriores como ponto de rollback.</summary>
    public ErpPriceListSaveResult SaveProductPrices(int productId, int listId, decimal grossPrice1, decimal grossPrice2, decimal grossPrice3, ErpUserSession user)
    {
        // Ensured on a separate connection before the transaction opens.
        EnsureHistoryTable();
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        // The article-level price permission is checked before the list rights.
        AccessErpPosPermissionReader.RequireArticleAction(c, t, user, "PVP", "alterar preços de artigos");
        var list = RequireList(c, t, listId, user.ProfileId);
        var product = ReadProduct(c, t, productId);
        var previous = ReadPriceRow(c, t, productId, list.Id);
        // Creating a row needs the add right; changing an existing row needs the edit right.
        if (previous is null ? !list.CanAdd : !list.CanEdit)
            throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite {(previous is null ? "criar" : "alterar")} preços em «{list.Name}».");
        var now = DateTime.Now;
        // Truncates to whole seconds, e.g. 12:00:05.678 becomes 12:00:05. The same value goes to
        // the price row, the history row and the result.
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        // Gross to net at 4 decimals: 1140 with 14% VAT gives 1000.0000.
        var nets = new[] { grossPrice1, grossPrice2, grossPrice3 }.Select(x => Net(x, product.VatRate)).ToArray();
        int rowId;
        if (previous is not null)
        {
            rowId = previous.Id;
            using var update = Command("UPDATE PRODUTOS_PRECOS SET PVP1=?, PVP2=?, PVP3=?, DATA_ALTERACAO=? WHERE ID=?",
                c, t, nets[0], nets[1], nets[2], now, rowId);
            update.ExecuteNonQuery();
        }
        else
        {
            using (var insert = Command("INSERT INTO PRODUTOS_PRECOS (PRODUTO_ID, SUB_UNIDADE_ID, PVP1, PVP2, PVP3, DATA_ALTERACAO) VALUES (?, ?, ?, ?, ?, ?)",
                c, t, productId, list.Id, nets[0], nets[1], nets[2], now))
                insert.ExecuteNonQuery();
            // Reads the id generated by the preceding insert on this connection, inside the same
            // transaction.
            using var identity = new OdbcCommand("SELECT @@IDENTITY", c, t);
            rowId = Convert.ToInt32(identity.ExecuteScalar());
        }
        var changeId = Guid.NewGuid();
        // Stores the previous nets, or zeros with EXISTIA false for a new row, so a rollback knows
        // whether to restore values or delete the row.
        using (var history = Command($"""
            INSERT INTO {HistoryTable} (ALTERACAO_ID, PRODUTO_ID, SUB_UNIDADE_ID, PRECO_ID, EXISTIA, PVP1_ANTERIOR, PVP2_ANTERIOR, PVP3_ANTERIOR, UTILIZADOR_ID, POSTO, ALTERADO_EM, DESFEITO)
             VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
            """, c, t, changeId.ToString("D"), productId, list.Id, rowId, previous is not null, previous?.Net1 ?? 0m, previous?.Net2 ?? 0m,
            previous?.Net3 ?? 0m, user.Id, PosWorkstationIdentity.CurrentOperationalWorkstation, now, false))
            history.ExecuteNonQuery();
        // The price write and its history row commit together; if any earlier step throws, the
        // transaction is disposed without Commit.
        t.Commit();
        return new ErpPriceListSaveResult(changeId, rowId, now);
    }

    /// <summary>Repõe os preços anteriores à última gravação do POS ainda não desfeita; false quando não existe nenhuma.</summary>
    public bool RollbackLastProductPriceChange(int productId, int listId, ErpUserSession user)
    {
        EnsureHistoryTable();
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        AccessErpPosPermissionReader.RequireArticleAction(c, t, user, "PVP", "alterar preços de artigos");
        var list = RequireList(c, t, listId, user.ProfileId);
        int historyId, rowId;
        bool existed;
        decimal[] nets;
        using (var last = Command($"""
            SELECT TOP 1 ID, PRECO_ID, EXISTIA, PVP1_ANTERIOR, PVP2_ANTERIOR, PVP3_ANTERIOR FROM {HistoryTable}
             WHERE PRODUTO_ID=? AND SUB_UNIDADE_ID=? AND (DESFEITO=0 OR DESFEITO Is Null) ORDER BY ID DESC
            """, c, t, productId, list.Id))
        using (var r = last.ExecuteReader())
        {
            // With no entry left to undo, returns false and nothing is written.
            if (!r.Read()) return false;
            // The newest entry not yet undone; a null DESFEITO also counts as not undone.
            historyId = Integer(r, 0); rowId = Integer(r, 1); existed = Boolean(r, 2);
            nets = [Decimal(r, 3), Decimal(r, 4), Decimal(r, 5)];
        }
        // The edit right is required even when the rollback deletes the row.
        if (!list.CanEdit) throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite alterar preços em «{list.Name}».");
        // EXISTIA true restores the previous nets with the current time; false deletes the row the
        // save created.
        using (var restore = existed
            ? Command("UPDATE PRODUTOS_PRECOS SET PVP1=?, PVP2=?, PVP3=?, DATA_ALTERACAO=? WHERE ID=?", c, t, nets[0], nets[1], nets[2], DateTime.Now, rowId)
            : Command("DELETE FROM PRODUTOS_PRECOS WHERE ID=?", c, t, rowId))
            restore.ExecuteNonQuery();
        // Marking the entry done makes the next call undo the save before it, one entry per call.
        using (var done = Command($"UPDATE {HistoryTable} SET DESFEITO=? WHERE ID=?", c, t, true, historyId))
            done.ExecuteNonQuery();
        t.Commit();
        return true;
    }

    private IReadOnlyList<ErpPriceList> ReadLists(OdbcConnection c, OdbcTransaction? t, int profileId, bool withCounts)
    {
        var actions = new Dictionary<int, HashSet<string>>();
        using (var keys = Command("""
            SELECT DISTINCT Chave FROM Navegador_Permissoes
             WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)
            """, c, t, profileId, "Armazem;%"))
        using (var r = keys.ExecuteReader())
            while (r.Read())
            {
                // The key "Armazem;12;edit" gives id 12 and action "edit". Keys with fewer than
                // three parts or a non-numeric id are skipped, and a null Permite counts as
                // allowed.
                var parts = Text(r, 0).Split(';').Select(x => x.Trim()).ToArray();
                if (parts.Length < 3 || !int.TryParse(parts[1], out var id)) continue;
                if (!actions.TryGetValue(id, out var set)) actions[id] = set = new(StringComparer.OrdinalIgnoreCase);
                set.Add(parts[2]);
            }
        // Product ids with a positive PVP1, per warehouse; filled only when counts are requested.
        var priced = new Dictionary<int, HashSet<int>>();
        if (withCounts)
        {
            using var prices = Command("SELECT SUB_UNIDADE_ID, PRODUTO_ID FROM PRODUTOS_PRECOS WHERE PVP1>0", c, t);
            using var r = prices.ExecuteReader();
            while (r.Read())
            {
                if (!priced.TryGetValue(Integer(r, 0), out var set)) priced[Integer(r, 0)] = set = new();
                set.Add(Integer(r, 1));
            }
        }
        // The configured warehouse plus every warehouse in the same unit.
        using var cmd = Command("""
            SELECT S.ID, S.NOME, S.DESCRICAO, S.OrigemStock, O.NOME AS OrigemNome
             FROM SUB_UNIDADES AS S LEFT JOIN SUB_UNIDADES AS O ON O.ID=S.OrigemStock
             WHERE S.ID=? OR S.UNIDADE_ID IN (SELECT UNIDADE_ID FROM SUB_UNIDADES WHERE ID=?)
             ORDER BY S.ID
            """, c, t, _configuration.WarehouseId, _configuration.WarehouseId);
        using var reader = cmd.ExecuteReader();
        var lists = new List<ErpPriceList>();
        while (reader.Read())
        {
            var id = Integer(reader, 0);
            var current = id == _configuration.WarehouseId;
            var allowed = actions.GetValueOrDefault(id) ?? new HashSet<string>();
            // O armazém do posto é sempre consultável; os restantes exigem uma chave Armazem;{id};… do perfil.
            if (!current && allowed.Count == 0) continue;
            var name = Text(reader, 1).Length > 0 ? Text(reader, 1) : $"Armazém {id}";
            // An OrigemStock of 0 or null makes the list its own price source.
            var sourceId = Integer(reader, 3) > 0 ? Integer(reader, 3) : id;
            var sourceName = sourceId == id ? name : Text(reader, 4).Length > 0 ? Text(reader, 4) : $"Armazém {sourceId}";
            // Counts distinct products priced in the list or its source: own {1,2} and source
            // {2,3} give 3. Without own rows it is the source count, and it is 0 when neither has
            // any.
            var count = priced.GetValueOrDefault(id)?.Union(priced.GetValueOrDefault(sourceId) ?? []).Count()
                ?? priced.GetValueOrDefault(sourceId)?.Count ?? 0;
            // The add and edit flags come from the profile keys, so the current warehouse without
            // keys appears with both false.
            lists.Add(new ErpPriceList(id, name, Text(reader, 2), sourceId, sourceName, current, count,
                allowed.Contains("add"), allowed.Contains("edit")));
        }
        return lists;
    }

    /// <summary>
    /// Rebuilds all visible lists on every call and then picks the requested id.
    /// </summary>
    private ErpPriceList RequireList(OdbcConnection c, OdbcTransaction? t, int listId, int profileId) =>
        ReadLists(c, t, profileId, withCounts: false).FirstOrDefault(x => x.Id == listId)
        ?? throw new InvalidOperationException("A lista de preços seleccionada não existe ou não está disponível para o seu perfil.");

    private static ProductRow ReadProduct(OdbcConnection c, OdbcTransaction? t, int productId)
    {
        using var cmd = Command("""
            SELECT P.CODIGO, P.NOME, IVA.Taxa, P.UN1, P.UN2, P.UN3, P.FACTOR2, P.FACTOR3
             FROM PRODUTOS AS P LEFT JOIN Facturas_IVA_isencao AS IVA ON IVA.ID=P.IMPOSTO_ID WHERE P.ID=?
            """, c, t, productId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("O artigo já não existe no Zenvitor ERP.");
        // Unit 1 defaults to "UN"; a missing VAT rate or factor reads as 0.
        return new ProductRow(Text(r, 0), Text(r, 1), Decimal(r, 2), Text(r, 3).Length > 0 ? Text(r, 3) : "UN",
            Text(r, 4), Text(r, 5), Decimal(r, 6), Decimal(r, 7));
    }

    private static PriceRow? ReadPriceRow(OdbcConnection c, OdbcTransaction? t, int productId, int warehouseId)
    {
        // When several rows exist for the pair, the one with the highest ID wins.
        using var cmd = Command("""
            SELECT TOP 1 ID, PVP1, PVP2, PVP3, DATA_ALTERACAO FROM PRODUTOS_PRECOS
             WHERE PRODUTO_ID=? AND SUB_UNIDADE_ID=? ORDER BY ID DESC
            """, c, t, productId, warehouseId);
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new PriceRow(Integer(r, 0), Decimal(r, 1), Decimal(r, 2), Decimal(r, 3), r.IsDBNull(4) ? null : Convert.ToDateTime(r.GetValue(4)))
            : null;
    }

    /// <summary>
    /// Runs on its own connection, outside any price transaction.
    /// </summary>
    private void EnsureHistoryTable()
    {
        // A tabela POSGOURMET_* é administrada pela aplicação, não pelo ERP.
        using var c = OpenConnection(readOnly: false);
        AccessSchemaRepair.EnsureTable(
            c,
            HistoryTable,
            $"CREATE TABLE {HistoryTable} (ID COUNTER PRIMARY KEY, ALTERACAO_ID VARCHAR(36), PRODUTO_ID INTEGER, SUB_UNIDADE_ID INTEGER, PRECO_ID INTEGER, EXISTIA BIT, PVP1_ANTERIOR CURRENCY, PVP2_ANTERIOR CURRENCY, PVP3_ANTERIOR CURRENCY, UTILIZADOR_ID INTEGER, POSTO VARCHAR(100), ALTERADO_EM DATETIME, DESFEITO BIT)",
            new[]
            {
                new AccessSchemaRepair.Column("ID", "COUNTER"),
                new AccessSchemaRepair.Column("ALTERACAO_ID", "VARCHAR(36)"),
                new AccessSchemaRepair.Column("PRODUTO_ID", "INTEGER"),
                new AccessSchemaRepair.Column("SUB_UNIDADE_ID", "INTEGER"),
                new AccessSchemaRepair.Column("PRECO_ID", "INTEGER"),
                new AccessSchemaRepair.Column("EXISTIA", "BIT"),
                new AccessSchemaRepair.Column("PVP1_ANTERIOR", "CURRENCY"),
                new AccessSchemaRepair.Column("PVP2_ANTERIOR", "CURRENCY"),
                new AccessSchemaRepair.Column("PVP3_ANTERIOR", "CURRENCY"),
                new AccessSchemaRepair.Column("UTILIZADOR_ID", "INTEGER"),
                new AccessSchemaRepair.Column("POSTO", "VARCHAR(100)"),
                new AccessSchemaRepair.Column("ALTERADO_EM", "DATETIME"),
                new AccessSchemaRepair.Column("DESFEITO", "BIT")
            });
    }

    private sealed record ProductRow(string Code, string Name, decimal VatRate, string Unit1, string Unit2, string Unit3, decimal Factor2, decimal Factor3);
    private sealed record PriceRow(int Id, decimal Net1, decimal Net2, decimal Net3, DateTime? ChangedAt);

    /// <summary>
    /// Gross rounds through Money.Round, while Net keeps 4 decimals, so a round trip can differ by
    /// a rounding step.
    /// </summary>
    private static decimal Gross(decimal net, decimal vatRate) => Money.Round(net * (1m + vatRate / 100m));
    private static decimal Net(decimal gross, decimal vatRate) => Math.Round(gross / (1m + vatRate / 100m), 4, MidpointRounding.AwayFromZero);

    private OdbcConnection OpenConnection(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    /// <summary>
    /// Parameters are positional: each value fills the next ? in order, null becomes DBNull, and
    /// the timeout is 40 s.
    /// </summary>
    private static OdbcCommand Command(string sql, OdbcConnection c, OdbcTransaction? t, params object?[] values)
    {
        var cmd = new OdbcCommand(sql, c, t); cmd.CommandTimeout = 40;
        foreach (var v in values) cmd.Parameters.AddWithValue("@p", v ?? DBNull.Value);
        return cmd;
    }
    private static string Text(OdbcDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";
    private static int Integer(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    private static decimal Decimal(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
    /// <summary>
    /// Null is false and a bool is used as it is; any other value is converted to decimal and is
    /// true when non-zero.
    /// </summary>
    private static bool Boolean(OdbcDataReader r, int i)
    {
        if (r.IsDBNull(i)) return false;
        var value = r.GetValue(i);
        return value is bool b ? b : Convert.ToDecimal(value) != 0;
    }
}
