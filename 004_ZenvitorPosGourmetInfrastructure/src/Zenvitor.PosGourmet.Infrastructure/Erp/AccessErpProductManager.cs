/*
 * Reads and writes the ERP product catalogue over ODBC: families, subfamilies, tax types, product
 * search, one full product with stock, price and modifiers, and saves of products, families and
 * subfamilies. Each read or save method opens its own connection. A save runs in one transaction
 * that checks the user's article permission, then duplicates, then inserts or updates, and commits
 * at the end, so a throw before the commit leaves nothing written. Prices go through PriceLists,
 * and every price call here uses the configured warehouse. Command binds values positionally, and
 * the Text, Integer, Decimal and Boolean readers turn database nulls into "", 0 and false.
 */
using System.Data.Odbc;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Ficha de artigos do Zenvitor ERP para o POS: artigos (PRODUTOS), famílias (PRODUTOS_GRUPOS), subfamílias
/// (PRODUTOS_SUB_GRUPOS), tipos de imposto (Facturas_IVA_isencao), modificadores (PRODUTOS_ASSEMBLAGEM, ligados pelo
/// código do artigo pai) e encaminhamento para impressoras/monitores de comandas. Os preços ficam nas listas de preços.
/// </summary>
public sealed class AccessErpProductManager
{
    /// <summary>
    /// Fallback extensions that FindImage tries after the configured ProductImageExtension; the
    /// first file found in this order wins.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp"];
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpProductManager(ZenvitorErpConfiguration configuration)
    {
        _configuration = configuration;
        // Built on the same configuration, so prices go to the same database and warehouse as the
        // products.
        PriceLists = new AccessErpPriceListManager(configuration);
    }

    public AccessErpPriceListManager PriceLists { get; }

    public IReadOnlyList<ErpProductFamily> ReadFamilies()
    {
        using var c = OpenConnection(readOnly: true);
        // Sorts by DESCRICAO when it holds non-blank text and by NOME otherwise, with NOME
        // breaking ties. A family with DESCRICAO "01" sorts before "Carnes" with a blank one,
        // because "01" < "Carnes". The subquery counts the products in each family.
        using var cmd = new OdbcCommand("""
            SELECT G.ID, G.NOME, G.DESCRICAO, (SELECT Count(*) FROM PRODUTOS AS P WHERE P.GRUPO_ID=G.ID) AS Artigos
             FROM PRODUTOS_GRUPOS AS G
             ORDER BY IIf(IsNull(G.DESCRICAO) Or Len(Trim(G.DESCRICAO))=0,G.NOME,G.DESCRICAO),G.NOME
            """, c);
        using var r = cmd.ExecuteReader();
        var items = new List<ErpProductFamily>();
        while (r.Read()) items.Add(new ErpProductFamily(Integer(r, 0), Text(r, 1), Text(r, 2), Integer(r, 3)));
        return items;
    }

    public IReadOnlyList<ErpProductSubFamily> ReadSubFamilies(int familyId)
    {
        using var c = OpenConnection(readOnly: true);
        // familyId binds to the single ? marker. The ordering rule matches the one for families.
        using var cmd = Command("""
            SELECT S.ID, S.GRUPO_ID, S.NOME, S.DESCRICAO, (SELECT Count(*) FROM PRODUTOS AS P WHERE P.SUB_GRUPO_ID=S.ID) AS Artigos
             FROM PRODUTOS_SUB_GRUPOS AS S WHERE S.GRUPO_ID=?
             ORDER BY IIf(IsNull(S.DESCRICAO) Or Len(Trim(S.DESCRICAO))=0,S.NOME,S.DESCRICAO),S.NOME
            """, c, null, familyId);
        using var r = cmd.ExecuteReader();
        var items = new List<ErpProductSubFamily>();
        while (r.Read()) items.Add(new ErpProductSubFamily(Integer(r, 0), Integer(r, 1), Text(r, 2), Text(r, 3), Integer(r, 4)));
        return items;
    }

    public IReadOnlyList<ErpProductType> ReadProductTypes()
    {
        using var c = OpenConnection(readOnly: true);
        using var r = new OdbcCommand("SELECT ID, Descricao, Taxa FROM Facturas_IVA_isencao ORDER BY Taxa, Descricao", c).ExecuteReader();
        var items = new List<ErpProductType>();
        while (r.Read())
        {
            var name = Text(r, 1);
            // A blank description is built from the rate with the "0.##" format, which drops
            // trailing zeros, so a rate of 13 becomes "IVA 13%". The separator follows the current
            // culture.
            items.Add(new ErpProductType(Integer(r, 0), name.Length > 0 ? name : $"IVA {Decimal(r, 2):0.##}%", Decimal(r, 2)));
        }
        return items;
    }

    /// <summary>Pesquisa artigos por código/designação (sem o artigo <paramref name="parentProductId"/>), para listas e modificadores.</summary>
    public IReadOnlyList<ErpProductChoice> SearchProductChoices(string search, int parentProductId, int? familyId, int? subFamilyId)
    {
        // The first filter always excludes the parent, so a product is never offered as its own
        // choice. Family and subfamily filters are added only for positive ids, so null or 0 adds
        // no filter. values must keep the same order as filters, because the parameters bind by
        // position.
        var filters = new List<string> { "P.ID<>?" };
        var values = new List<object?> { parentProductId };
        if (familyId is > 0) { filters.Add("P.GRUPO_ID=?"); values.Add(familyId.Value); }
        if (subFamilyId is > 0) { filters.Add("P.SUB_GRUPO_ID=?"); values.Add(subFamilyId.Value); }
        using var c = OpenConnection(readOnly: true);
        // Only the fixed filter strings go into the SQL text; the typed search never does. Access
        // needs the parentheses around the first join when a query has two joins.
        using var cmd = Command($"""
            SELECT P.ID, P.CODIGO, P.NOME, G.NOME AS Familia, S.NOME AS SubFamilia
             FROM (PRODUTOS AS P LEFT JOIN PRODUTOS_GRUPOS AS G ON G.ID=P.GRUPO_ID)
             LEFT JOIN PRODUTOS_SUB_GRUPOS AS S ON S.ID=P.SUB_GRUPO_ID
             WHERE {string.Join(" AND ", filters)}
             ORDER BY P.NOME, P.CODIGO
            """, c, null, values.ToArray());
        using var r = cmd.ExecuteReader();
        var items = new List<ErpProductChoice>();
        // The text search runs in memory on each row read. Reading stops once ProductLimit matches
        // are collected, so the limit caps the results returned, not the rows scanned.
        while (r.Read() && items.Count < _configuration.ProductLimit)
        {
            var item = new ErpProductChoice(Integer(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Text(r, 4));
            // Matches against code and name joined by a space: code "A12" with name "Café" is
            // searched as "A12 Café". A null search is passed as an empty string.
            if (TextSearch.Contains(item.Code + " " + item.Name, search ?? string.Empty)) items.Add(item);
        }
        return items;
    }

    public ErpManagedProduct ReadProduct(int productId)
    {
        using var c = OpenConnection(readOnly: true);
        // Columns map by index to the constructor below. 0–6 are the identity and ids, 7 is the
        // rate from the joined tax type, 8–10 are the stock, favourite and highlight flags, and
        // 11–18 route tickets to four printers and four monitors.
        using var cmd = Command("""
            SELECT P.ID, P.CODIGO, P.NOME, P.Referencias, P.GRUPO_ID, P.SUB_GRUPO_ID, P.IMPOSTO_ID, IVA.Taxa,
             P.MOVIMENTA_STOCK, P.OPCAO_7, P.OPCAO_5,
             P.comanda_1_print, P.comanda_2_print, P.comanda_3_print, P.comanda_4_print,
             P.comanda_1_monitor, P.comanda_2_monitor, P.comanda_3_monitor, P.comanda_4_monitor
             FROM PRODUTOS AS P LEFT JOIN Facturas_IVA_isencao AS IVA ON IVA.ID=P.IMPOSTO_ID WHERE P.ID=?
            """, c, null, productId);
        ErpManagedProduct product;
        // The reader is scoped to this block, so it is closed before the stock, price and modifier
        // queries run.
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) throw new InvalidOperationException("O artigo já não existe no Zenvitor ERP.");
            // Price and stock start at 0 and the modifier list starts empty; the `with` below
            // fills them in. The image is looked up by product code.
            product = new ErpManagedProduct(Integer(r, 0), Text(r, 1), Text(r, 2), Text(r, 3), Integer(r, 4), Integer(r, 5), Integer(r, 6),
                0, Decimal(r, 7), 0, Boolean(r, 8), Boolean(r, 9), Boolean(r, 10), FindImage(Text(r, 1)), [],
                new ErpProductRouting(Boolean(r, 11), Boolean(r, 12), Boolean(r, 13), Boolean(r, 14),
                    Boolean(r, 15), Boolean(r, 16), Boolean(r, 17), Boolean(r, 18)));
        }
        // Stock rows link to the product by code, not by id. QUANT is summed over the configured
        // warehouse with nulls counted as 0, so rows of 5, null and -2 give 3.
        using var stock = Command(
            "SELECT Sum(IIf(IsNull(QUANT),0,QUANT)) FROM PRODUTOS_STOCK WHERE SUB_UNIDADE_ID=? AND P_CODIGO=?",
            c, null, _configuration.WarehouseId, product.Code);
        var stockValue = stock.ExecuteScalar();
        // O armazém do posto é sempre consultável, seja qual for o perfil.
        var price = PriceLists.ReadProductPrice(productId, _configuration.WarehouseId, profileId: 0);
        // When no stock row matches, the Sum is null or DBNull and the stock becomes 0. The shown
        // price is GrossPrice1. Modifiers are read on the same open connection.
        return product with
        {
            GrossPrice = price.GrossPrice1,
            Stock = stockValue is null or DBNull ? 0 : Convert.ToDecimal(stockValue),
            Modifiers = ReadModifiers(c, product.Code)
        };
    }

    /// <summary>
    /// Cria (Id 0) ou altera o artigo com o encaminhamento e os modificadores indicados (os que faltam são removidos).
    /// Um preço diferente do actual é gravado na lista de preços do armazém do posto.
    /// </summary>
    public int SaveProduct(ErpManagedProduct product, ErpUserSession user)
    {
        // Code and name are trimmed before they are checked and stored, so input made only of
        // spaces is rejected.
        var code = product.Code.Trim();
        var name = product.Name.Trim();
        if (code.Length == 0) throw new InvalidOperationException("Introduza o código do artigo.");
        if (name.Length == 0) throw new InvalidOperationException("Introduza a designação do artigo.");
        // A family or type id of zero or below falls back to the configured default. The save is
        // refused only when that default is not positive either.
        var familyId = product.FamilyId > 0 ? product.FamilyId : _configuration.DefaultProductCategoryId;
        var typeId = product.TypeId > 0 ? product.TypeId : _configuration.DefaultProductTypeId;
        if (familyId <= 0) throw new InvalidOperationException("Seleccione a família do artigo.");
        if (typeId <= 0) throw new InvalidOperationException("Seleccione o tipo de imposto do artigo.");
        // The image target is resolved before any database work, so a missing source file or an
        // unset image folder throws before the transaction starts.
        var image = ImageTarget(product.ImagePath, code);
        var id = product.Id;
        using (var c = OpenConnection(readOnly: false))
        using (var t = c.BeginTransaction())
        {
            // The permission check runs inside the transaction. Id ≤ 0 needs "add" and any other
            // id needs "edit".
            AccessErpPosPermissionReader.RequireArticleAction(c, t, user, id <= 0 ? "add" : "edit", id <= 0 ? "criar artigos" : "alterar artigos");
            // The code comparison ignores case through UCase. The product's own id is excluded, so
            // saving an existing product does not count it as its own duplicate.
            using (var duplicate = Command("SELECT Count(*) FROM PRODUTOS WHERE UCase(CODIGO)=UCase(?) AND ID<>?", c, t, code, id))
                if (Convert.ToInt32(duplicate.ExecuteScalar()) > 0) throw new InvalidOperationException("Já existe um artigo com este código.");
            var r = product.Routing;
            // The field order matches the column lists of both the INSERT and the UPDATE. The code
            // is appended for CODIGO and the id for the WHERE. A SubFamilyId ≤ 0 is stored as
            // NULL, because Command turns null into DBNull.
            var fields = new object?[]
            {
                name, product.Reference.Trim(), familyId, product.SubFamilyId > 0 ? product.SubFamilyId : null, typeId,
                product.ControlsStock, product.IsFavorite, product.IsHighlighted,
                r.Printer1, r.Printer2, r.Printer3, r.Printer4, r.Monitor1, r.Monitor2, r.Monitor3, r.Monitor4
            };
            if (id <= 0)
            {
                using (var insert = Command("""
                    INSERT INTO PRODUTOS (NOME, Referencias, GRUPO_ID, SUB_GRUPO_ID, IMPOSTO_ID, MOVIMENTA_STOCK, OPCAO_7, OPCAO_5,
                     comanda_1_print, comanda_2_print, comanda_3_print, comanda_4_print,
                     comanda_1_monitor, comanda_2_monitor, comanda_3_monitor, comanda_4_monitor, CODIGO)
                     VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)
                    """, c, t, [.. fields, code]))
                    insert.ExecuteNonQuery();
                // @@IDENTITY returns the last identity generated on this connection, so it is read
                // right after the insert, before any other insert runs.
                using var identity = new OdbcCommand("SELECT @@IDENTITY", c, t);
                id = Convert.ToInt32(identity.ExecuteScalar());
            }
            else
            {
                // The UPDATE never writes CODIGO. This check rejects a changed code, so only a
                // change in letter case or in surrounding spaces passes. A missing row makes
                // ExecuteScalar return null, which throws.
                using (var current = Command("SELECT CODIGO FROM PRODUTOS WHERE ID=?", c, t, id))
                {
                    var existing = current.ExecuteScalar() ?? throw new InvalidOperationException("O artigo já não existe no Zenvitor ERP.");
                    // Documentos, stock e receitas ligam-se ao artigo pelo código.
                    if (!string.Equals(Convert.ToString(existing)?.Trim(), code, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("O código de um artigo existente não pode ser alterado.");
                }
                using var update = Command("""
                    UPDATE PRODUTOS SET NOME=?, Referencias=?, GRUPO_ID=?, SUB_GRUPO_ID=?, IMPOSTO_ID=?, MOVIMENTA_STOCK=?, OPCAO_7=?, OPCAO_5=?,
                     comanda_1_print=?, comanda_2_print=?, comanda_3_print=?, comanda_4_print=?,
                     comanda_1_monitor=?, comanda_2_monitor=?, comanda_3_monitor=?, comanda_4_monitor=?
                     WHERE ID=?
                    """, c, t, [.. fields, id]);
                update.ExecuteNonQuery();
            }
            // Modifiers are saved in the same transaction. A bad modifier throws before the
            // commit, and the disposed, uncommitted transaction drops the product change as well.
            SaveModifiers(c, t, code, product.Modifiers);
            t.Commit();
        }
        // The image is copied only after the commit, and any file already at the target is
        // overwritten.
        if (image is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(image)!);
            File.Copy(product.ImagePath, image, true);
        }
        // Runs after the commit. The entered price is rounded and compared with the stored
        // GrossPrice1. A price is written only when they differ, and the write keeps prices 2 and
        // 3 as they were read.
        var price = PriceLists.ReadProductPrice(id, _configuration.WarehouseId, profileId: 0);
        if (Core.Domain.Money.Round(product.GrossPrice) != price.GrossPrice1)
            PriceLists.SaveProductPrices(id, _configuration.WarehouseId, product.GrossPrice, price.GrossPrice2, price.GrossPrice3, user);
        return id;
    }

    public int SaveFamily(ErpProductFamily family, ErpUserSession user)
    {
        var name = family.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Introduza o nome da família.");
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        // New families (Id ≤ 0) need "add" and any other id needs "edit".
        AccessErpPosPermissionReader.RequireArticleAction(c, t, user, family.Id <= 0 ? "add" : "edit", "gerir famílias de artigos");
        // Names are unique regardless of case; the family's own row is excluded.
        using (var duplicate = Command("SELECT Count(*) FROM PRODUTOS_GRUPOS WHERE UCase(NOME)=UCase(?) AND ID<>?", c, t, name, family.Id))
            if (Convert.ToInt32(duplicate.ExecuteScalar()) > 0) throw new InvalidOperationException("Já existe uma família com este nome.");
        var id = family.Id;
        if (id <= 0)
        {
            // New families are flagged UtilizaPOS. SortOrder is stored in DESCRICAO, which
            // ReadFamilies uses as its sort key.
            using (var insert = Command("INSERT INTO PRODUTOS_GRUPOS (NOME, DESCRICAO, UtilizaPOS) VALUES (?, ?, ?)", c, t, name, family.SortOrder.Trim(), true))
                insert.ExecuteNonQuery();
            using var identity = new OdbcCommand("SELECT @@IDENTITY", c, t);
            id = Convert.ToInt32(identity.ExecuteScalar());
        }
        else
        {
            using var update = Command("UPDATE PRODUTOS_GRUPOS SET NOME=?, DESCRICAO=? WHERE ID=?", c, t, name, family.SortOrder.Trim(), id);
            // Any count other than one means the row is gone. Throwing here skips the commit, so
            // nothing is saved.
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("A família já não existe no Zenvitor ERP.");
        }
        t.Commit();
        return id;
    }

    public int SaveSubFamily(ErpProductSubFamily subFamily, ErpUserSession user)
    {
        var name = subFamily.Name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Introduza o nome da subfamília.");
        using var c = OpenConnection(readOnly: false);
        using var t = c.BeginTransaction();
        AccessErpPosPermissionReader.RequireArticleAction(c, t, user, subFamily.Id <= 0 ? "add" : "edit", "gerir subfamílias de artigos");
        // The target family must exist before the subfamily is created or moved.
        using (var family = Command("SELECT Count(*) FROM PRODUTOS_GRUPOS WHERE ID=?", c, t, subFamily.FamilyId))
            if (Convert.ToInt32(family.ExecuteScalar()) <= 0) throw new InvalidOperationException("Seleccione a família da subfamília.");
        // Names are unique only within one family, so two families may each have a subfamily with
        // the same name.
        using (var duplicate = Command("SELECT Count(*) FROM PRODUTOS_SUB_GRUPOS WHERE GRUPO_ID=? AND UCase(NOME)=UCase(?) AND ID<>?", c, t, subFamily.FamilyId, name, subFamily.Id))
            if (Convert.ToInt32(duplicate.ExecuteScalar()) > 0) throw new InvalidOperationException("Já existe esta subfamília na família.");
        var id = subFamily.Id;
        if (id <= 0)
        {
            using (var insert = Command("INSERT INTO PRODUTOS_SUB_GRUPOS (GRUPO_ID, NOME, DESCRICAO) VALUES (?, ?, ?)", c, t, subFamily.FamilyId, name, subFamily.SortOrder.Trim()))
                insert.ExecuteNonQuery();
            using var identity = new OdbcCommand("SELECT @@IDENTITY", c, t);
            id = Convert.ToInt32(identity.ExecuteScalar());
        }
        else
        {
            // An update may move the subfamily to another family. A row count other than one
            // throws before the commit.
            using (var update = Command("UPDATE PRODUTOS_SUB_GRUPOS SET GRUPO_ID=?, NOME=?, DESCRICAO=? WHERE ID=?", c, t, subFamily.FamilyId, name, subFamily.SortOrder.Trim(), id))
                if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("A subfamília já não existe no Zenvitor ERP.");
            // Os artigos da subfamília acompanham a família a que ela pertence.
            using var products = Command("UPDATE PRODUTOS SET GRUPO_ID=? WHERE SUB_GRUPO_ID=?", c, t, subFamily.FamilyId, id);
            products.ExecuteNonQuery();
        }
        t.Commit();
        return id;
    }

    private static IReadOnlyList<ErpManagedModifier> ReadModifiers(OdbcConnection c, string parentCode)
    {
        // Modifiers are linked to the parent by code (ArtigoPai) and returned in ID order. The
        // left join by code supplies the modifier product's name.
        using var cmd = Command("""
            SELECT A.ID, A.Artigo, A.Descricao, A.Quant, A.PVP_STK, A.PermiteRemover, A.MostrarNoDocumento, A.MostrarValor, A.MOVIMENTA_STK, P.NOME
             FROM PRODUTOS_ASSEMBLAGEM AS A LEFT JOIN PRODUTOS AS P ON P.CODIGO=A.Artigo
             WHERE A.ArtigoPai=? ORDER BY A.ID
            """, c, null, parentCode);
        using var r = cmd.ExecuteReader();
        var items = new List<ErpManagedModifier>();
        while (r.Read())
            items.Add(new ErpManagedModifier(Integer(r, 0), Text(r, 1), Text(r, 2).Length > 0 ? Text(r, 2) : Text(r, 9),
                Decimal(r, 3), Decimal(r, 4), Boolean(r, 5), Boolean(r, 6), Boolean(r, 7), Boolean(r, 8)));
        return items;
    }

    private static void SaveModifiers(OdbcConnection c, OdbcTransaction t, string parentCode, IReadOnlyList<ErpManagedModifier> modifiers)
    {
        // Lists the parent's current modifier rows. An Id counts as an update only when it is in
        // this list, so an Id from another parent's row is inserted as a new row.
        var existing = new List<int>();
        using (var ids = Command("SELECT ID FROM PRODUTOS_ASSEMBLAGEM WHERE ArtigoPai=?", c, t, parentCode))
        using (var r = ids.ExecuteReader())
            while (r.Read()) existing.Add(Integer(r, 0));
        // Removes every stored row whose ID is not among the given modifiers, so an empty list
        // deletes all of the parent's modifiers.
        foreach (var removed in existing.Where(id => modifiers.All(m => m.Id != id)))
        {
            using var delete = Command("DELETE FROM PRODUTOS_ASSEMBLAGEM WHERE ID=?", c, t, removed);
            delete.ExecuteNonQuery();
        }
        foreach (var m in modifiers)
        {
            var code = m.ProductCode.Trim();
            // Rejects a modifier whose code equals the parent's code, ignoring case.
            if (code.Equals(parentCode, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Um artigo não pode ser modificador de si próprio.");
            using (var exists = Command("SELECT Count(*) FROM PRODUTOS WHERE CODIGO=?", c, t, code))
                if (Convert.ToInt32(exists.ExecuteScalar()) <= 0) throw new InvalidOperationException($"O artigo modificador «{code}» não existe.");
            var values = new object?[] { code, m.ProductName.Trim(), m.Quantity, m.ExtraPrice, m.Optional, m.ShowOnDocument, m.ShowValue, m.MovesStock };
            // An update when the Id is one of this parent's rows; otherwise an insert tied to
            // parentCode.
            using var save = existing.Contains(m.Id)
                ? Command("""
                    UPDATE PRODUTOS_ASSEMBLAGEM SET Artigo=?, Descricao=?, Quant=?, PVP_STK=?, PermiteRemover=?, MostrarNoDocumento=?, MostrarValor=?, MOVIMENTA_STK=?
                     WHERE ID=?
                    """, c, t, [.. values, m.Id])
                : Command("""
                    INSERT INTO PRODUTOS_ASSEMBLAGEM (Artigo, Descricao, Quant, PVP_STK, PermiteRemover, MostrarNoDocumento, MostrarValor, MOVIMENTA_STK, ArtigoPai)
                     VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)
                    """, c, t, [.. values, parentCode]);
            save.ExecuteNonQuery();
        }
    }

    private string FindImage(string code)
    {
        var directory = _configuration.ProductImagesDirectory;
        // Returns an empty path when no image folder is configured or the folder does not exist.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return string.Empty;
        // Tries the configured extension first and then the fixed list. With ".jpg" configured and
        // code "A/12", "<folder>/A12.jpg" is checked first.
        return new[] { _configuration.ProductImageExtension }.Concat(ImageExtensions)
            .Select(extension => Path.Combine(directory, ImageName(code) + extension))
            .FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>Destino da imagem escolhida na pasta de imagens dos artigos (nome = código); null quando não há nada a copiar.</summary>
    private string? ImageTarget(string? source, string code)
    {
        // No image chosen means there is nothing to copy.
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (!File.Exists(source)) throw new InvalidOperationException("A imagem seleccionada já não existe.");
        if (string.IsNullOrWhiteSpace(_configuration.ProductImagesDirectory))
            throw new InvalidOperationException("A pasta de imagens dos artigos não está configurada no Zenvitor ERP.");
        // The file is named after the cleaned code and keeps the source's extension.
        var target = Path.GetFullPath(Path.Combine(_configuration.ProductImagesDirectory, ImageName(code) + Path.GetExtension(source)));
        // Returns null when the chosen file already is the target (full paths compared ignoring
        // case), so a file is never copied onto itself.
        return string.Equals(target, Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase) ? null : target;
    }

    /// <summary>
    /// Drops characters that are not allowed in file names after trimming: "A/12 " becomes "A12".
    /// </summary>
    private static string ImageName(string code) => string.Concat(code.Trim().Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)));

    private OdbcConnection OpenConnection(bool readOnly) => AccessOdbcConnectionFactory.Open(_configuration, readOnly);

    private static OdbcCommand Command(string sql, OdbcConnection c, OdbcTransaction? t, params object?[] values)
    {
        var cmd = new OdbcCommand(sql, c, t); cmd.CommandTimeout = 40;
        foreach (var v in values) cmd.Parameters.AddWithValue("@p", v ?? DBNull.Value);
        return cmd;
    }
    /// <summary>
    /// Trims the text and returns "" for a null column.
    /// </summary>
    private static string Text(OdbcDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";
    private static int Integer(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));
    private static decimal Decimal(OdbcDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
    private static bool Boolean(OdbcDataReader r, int i)
    {
        if (r.IsDBNull(i)) return false;
        var value = r.GetValue(i);
        // Accepts a bool, or any numeric value read as non-zero: -1 or 1 give true and 0 gives
        // false.
        return value is bool b ? b : Convert.ToDecimal(value) != 0;
    }
}
