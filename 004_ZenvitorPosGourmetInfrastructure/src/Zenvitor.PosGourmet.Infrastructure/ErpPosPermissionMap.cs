/*
 * Turns the profile's permission keys into yes/no answers for the POS, and checks keys again
 * against the database just before actions run. A key is a string of parts split by semicolons:
 * "DocTipo;<type>;<action>;…" grants document actions, "Entidade", "Artigo" and "Armazem" keys
 * grant scoped actions, and any other key is a navigation node. AccessErpPosPermissionReader first
 * checks that the user is still active and unchanged. It then loads the keys with "Permite"
 * non-zero or null, reads the credit-note and receipt type codes, and builds an
 * ErpPosPermissionMap. The static Require* checks run inside the caller's transaction and throw
 * InvalidOperationException when no matching key is found.
 */
using System.Data.Odbc;

namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>
/// Mapa de permissões do utilizador POS carregado da tabela Navegador_Permissoes.
///
/// Esta classe nunca conhece nomes de colunas do ERP; apenas interpreta chaves normalizadas e expõe
/// intenções de negócio seguras para a UI e para os repositórios.
/// </summary>
public sealed class ErpPosPermissionMap
{
    /// <summary>
    /// Document type mapped to its permission set, built once in the constructor from the "DocTipo"
    /// keys; lookups ignore case, so "fs" and "FS" find the same entry.
    /// </summary>
    private readonly Dictionary<string, ErpDocumentPermissionSet> _documents;

    public int UserId { get; }
    public int ProfileId { get; }
    public int Level { get; }
    public string CreditNoteDocumentType { get; }
    public string SettlementCreditNoteDocumentType { get; }
    public string ReceiptDocumentType { get; }

    /// <summary>
    /// Trimmed keys with blanks removed and case-insensitive duplicates dropped; every check that
    /// is not about a document type scans this list.
    /// </summary>
    public IReadOnlyList<string> RawKeys { get; }
    /// <summary>
    /// A sorted copy on each read, so callers cannot change the dictionary.
    /// </summary>
    public IReadOnlyCollection<ErpDocumentPermissionSet> Documents =>
        _documents.Values.OrderBy(x => x.DocumentType).ToArray();

    public bool CanOpenShift => AllowsNavigation("TesourariaCaixasAbertura");
    public bool CanCloseShift => AllowsNavigation("TesourariaCaixasFecho");
    public bool CanViewShiftMovements => AllowsNavigation("ExtractoEmpresa");
    /// <summary>
    /// Users who may not see the shift's movements must close the shift without seeing the expected
    /// totals.
    /// </summary>
    public bool RequiresBlindShiftClose => !CanViewShiftMovements;
    /// <summary>
    /// The customer rights pass on either the navigation key or any
    /// "Entidade;&lt;scope&gt;;&lt;action&gt;" key, whatever its scope.
    /// </summary>
    public bool CanViewCustomers => AllowsNavigation("Entidade") || AllowsScoped("Entidade", "view");
    public bool CanAddCustomer => AllowsNavigation("EntidadeNovo") || AllowsScoped("Entidade", "add");
    public bool CanEditCustomer => AllowsNavigation("EntidadeAlterar") || AllowsScoped("Entidade", "edit");

    /// <summary>
    /// Matches the key itself or any key it prefixes followed by ";". For example, "Entidade"
    /// matches "Entidade" and "Entidade;3;view" but not "EntidadeNovo". A blank key always yields
    /// false.
    /// </summary>
    public bool AllowsNavigation(string key) =>
        !string.IsNullOrWhiteSpace(key) && RawKeys.Any(x =>
            x.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase) ||
            x.StartsWith(key.Trim() + ";", StringComparison.OrdinalIgnoreCase));

    public bool AllowsArticle(string action) => AllowsScoped("Artigo", action);

    /// <summary>
    /// Needs a key "Armazem;&lt;id&gt;;&lt;action&gt;" whose middle part parses as the given
    /// warehouse id; keys with a non-numeric id are skipped.
    /// </summary>
    public bool AllowsWarehouse(int warehouseId, string action) => RawKeys.Any(x =>
    {
        var parts = x.Split(';').Select(entry => entry.Trim()).ToArray();
        return parts.Length >= 3 &&
               parts[0].Equals("Armazem", StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(parts[1], out var id) &&
               id == warehouseId &&
               parts[2].Equals(action, StringComparison.OrdinalIgnoreCase);
    });

    private ErpPosPermissionMap(
        int userId,
        int profileId,
        int level,
        IEnumerable<string> rawKeys,
        string creditNoteDocumentType,
        string settlementCreditNoteDocumentType,
        string receiptDocumentType)
    {
        UserId = userId;
        ProfileId = profileId;
        Level = level;
        // Blank keys are dropped here, so ParseDocumentKey and the scoped checks never see an
        // empty string.
        RawKeys = rawKeys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        CreditNoteDocumentType = creditNoteDocumentType;
        SettlementCreditNoteDocumentType = settlementCreditNoteDocumentType;
        ReceiptDocumentType = receiptDocumentType;

        // Keys that are not "DocTipo" keys parse to null and are filtered out. The rest are
        // grouped by type, ignoring case, so "DocTipo;FS;add" and "DocTipo;fs;print" end up in one
        // set with both actions. The first spelling met becomes the dictionary key.
        _documents = RawKeys
            .Select(ParseDocumentKey)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .GroupBy(x => x.DocumentType, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                x => x.Key,
                x => new ErpDocumentPermissionSet(x.Key, x.Select(y => y.Action)),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The optional parameters come in a different order from the constructor's (receipt before
    /// settlement), so callers must pass positional arguments in this order. In the defaults, the
    /// settlement note uses the same "NC" code as the plain credit note.
    /// </summary>
    public static ErpPosPermissionMap FromKeys(
        int userId,
        int profileId,
        int level,
        IEnumerable<string> keys,
        string creditNoteDocumentType = "NC",
        string receiptDocumentType = "RC",
        string settlementCreditNoteDocumentType = "NC") =>
        new(userId, profileId, level, keys, creditNoteDocumentType, settlementCreditNoteDocumentType, receiptDocumentType);

    /// <summary>
    /// Trims the type before the lookup; a blank or unknown type gives false without looking at the
    /// action.
    /// </summary>
    public bool Allows(string documentType, string action) =>
        !string.IsNullOrWhiteSpace(documentType) && _documents.TryGetValue(documentType.Trim(), out var permission) && permission.Allows(action);

    public bool AllowsAny(string documentType, params string[] actions) =>
        !string.IsNullOrWhiteSpace(documentType) && _documents.TryGetValue(documentType.Trim(), out var permission) && permission.AllowsAny(actions);

    /// <summary>
    /// Both sides must pass: the "devolucao" action on the source type and "add" on the note type.
    /// The note type is the settlement code when settlement is required and the plain credit-note
    /// code otherwise.
    /// </summary>
    public bool AllowsCreditNote(string sourceDocumentType, bool requiresSettlement)
    {
        var destination = requiresSettlement ? SettlementCreditNoteDocumentType : CreditNoteDocumentType;
        return Allows(sourceDocumentType, "devolucao") && Allows(destination, "add");
    }

    public IReadOnlyList<GourmetPosFunctionPermission> MapFunctions(string sourceDocumentType)
    {
        // A null source becomes empty, so every Allows call below returns false and the Map calls
        // leave grantedBy empty.
        sourceDocumentType = sourceDocumentType?.Trim() ?? string.Empty;
        var functions = new List<GourmetPosFunctionPermission>
        {
            Map(GourmetPosFunction.ViewDocument, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "view"), "view"),
            Map(GourmetPosFunction.CreateSalesDocument, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "add"), "add"),
            Map(GourmetPosFunction.PrintDocument, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "print"), "print"),
            Map(GourmetPosFunction.ReprintDocument, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "reprint"), "reprint"),
            Map(GourmetPosFunction.SendDocumentByWhatsApp, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "email"), "email")
        };

        // Changing the customer also needs user level 2 or higher; level 1 with "edit" still
        // yields false.
        functions.Add(Map(
            GourmetPosFunction.ChangeDocumentCustomer,
            sourceDocumentType,
            string.Empty,
            Level >= 2 && Allows(sourceDocumentType, "edit"),
            "edit + nível 2/3"));

        functions.Add(Map(GourmetPosFunction.CancelDocument, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "del"), "del"));
        functions.Add(Map(GourmetPosFunction.ManageDeliveries, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "Entregas"), "Entregas"));
        // Online orders reuse the plain "add" right on the source type.
        functions.Add(Map(GourmetPosFunction.ManageOnlineOrders, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "add"), "add"));
        functions.Add(Map(GourmetPosFunction.ChangeLineQuantity, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "quantidade"), "quantidade"));
        functions.Add(Map(GourmetPosFunction.RemoveLine, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "RemoverLinhas"), "RemoverLinhas"));
        functions.Add(Map(GourmetPosFunction.SplitAccount, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "DividirConta"), "DividirConta"));
        functions.Add(Map(GourmetPosFunction.MergeAccounts, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "JuntarContas"), "JuntarContas"));
        functions.Add(Map(GourmetPosFunction.TransferItems, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "TransferirItens"), "TransferirItens"));
        functions.Add(Map(GourmetPosFunction.ChangeTable, sourceDocumentType, string.Empty, Allows(sourceDocumentType, "TrocarMesa"), "TrocarMesa"));

        // The credit-note row always targets the plain credit-note type, never the settlement one,
        // unlike AllowsCreditNote. grantedBy lists both keys because the default built by Map
        // names only one action.
        var sourceRefund = Allows(sourceDocumentType, "devolucao");
        var noteAdd = Allows(CreditNoteDocumentType, "add");
        functions.Add(Map(
            GourmetPosFunction.CreateCreditNote,
            sourceDocumentType,
            CreditNoteDocumentType,
            sourceRefund && noteAdd,
            "origem: devolucao; destino NC: add",
            sourceRefund && noteAdd ? $"DocTipo;{sourceDocumentType};devolucao;% + DocTipo;{CreditNoteDocumentType};add;%" : string.Empty));

        // Receipt issuing depends only on "add" for the receipt type; the source type plays no
        // part in the result.
        functions.Add(Map(
            GourmetPosFunction.IssueCurrentAccountReceipt,
            sourceDocumentType,
            ReceiptDocumentType,
            Allows(ReceiptDocumentType, "add"),
            "destino RC: add",
            Allows(ReceiptDocumentType, "add") ? "DocTipo;" + ReceiptDocumentType + ";add;%" : string.Empty));

        return functions;
    }

    /// <summary>
    /// Rebuilds the whole list on each call; First throws InvalidOperationException if the function
    /// is not one that MapFunctions builds.
    /// </summary>
    public bool Allows(GourmetPosFunction function, string sourceDocumentType) =>
        MapFunctions(sourceDocumentType).First(x => x.Function == function).Allowed;

    /// <summary>
    /// When no grantedBy is given, it is built from the first word of "required". For example,
    /// required "edit + nível 2/3", source "FS" and allowed true give "DocTipo;FS;edit;%". A denied
    /// row or a blank source gives an empty string.
    /// </summary>
    private GourmetPosFunctionPermission Map(
        GourmetPosFunction function,
        string source,
        string destination,
        bool allowed,
        string required,
        string? grantedBy = null) =>
        new(
            function,
            source,
            destination,
            allowed,
            required,
            grantedBy ?? (allowed && !string.IsNullOrWhiteSpace(source) ? $"DocTipo;{source};{required.Split(' ')[0]};%" : string.Empty));

    /// <summary>
    /// Needs at least three parts: "DocTipo", a non-blank type and a non-blank action. Any later
    /// parts are ignored, so "DocTipo;FS;add;1" yields (FS, add).
    /// </summary>
    private static (string DocumentType, string Action)? ParseDocumentKey(string key)
    {
        var parts = key.Split(';').Select(entry => entry.Trim()).ToArray();
        return parts.Length >= 3 &&
               parts[0].Equals("DocTipo", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(parts[1]) &&
               !string.IsNullOrWhiteSpace(parts[2])
            ? (parts[1], parts[2])
            : null;
    }

    /// <summary>
    /// Checks only the root and the action; the second part (scope) may hold any value.
    /// </summary>
    private bool AllowsScoped(string root, string action) => RawKeys.Any(x =>
    {
        var parts = x.Split(';').Select(entry => entry.Trim()).ToArray();
        return parts.Length >= 3 && parts[0].Equals(root, StringComparison.OrdinalIgnoreCase) && parts[2].Equals(action, StringComparison.OrdinalIgnoreCase);
    });
}

/// <summary>
/// Opens its own short-lived connections for reads; the static checks instead use the caller's
/// connection and transaction.
/// </summary>
public sealed class AccessErpPosPermissionReader
{
    private readonly ZenvitorErpConfiguration _configuration;

    public AccessErpPosPermissionReader(ZenvitorErpConfiguration configuration) => _configuration = configuration;

    /// <summary>
    /// The user check comes first, so a disabled user or a stale session throws before any keys are
    /// loaded.
    /// </summary>
    public ErpPosPermissionMap Read(ErpUserSession user)
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        RequireActiveUser(connection, user);

        // Rows where Permite is null count as granted, just like non-zero rows.
        using var permissions = new OdbcCommand(
            "SELECT DISTINCT Chave FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Permite<>0 OR Permite Is Null) ORDER BY Chave",
            connection);
        permissions.CommandTimeout = 30;
        permissions.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
        using var permissionReader = permissions.ExecuteReader();
        var keys = new List<string>();

        while (permissionReader.Read())
        {
            var key = Convert.ToString(permissionReader["Chave"])?.Trim();
            if (!string.IsNullOrWhiteSpace(key)) keys.Add(key!);
        }
        // The reader is closed before the same connection runs the document-code queries below.
        permissionReader.Close();

        // The cash-refund code falls back to the resolved credit-note code, so when the refund
        // type id finds nothing, both kinds of note use the same type.
        var creditNoteCode = ReadDocumentCode(connection, _configuration.CreditNoteDocumentTypeId, "NC");
        var cashRefundCode = ReadDocumentCode(connection, _configuration.CashRefundDocumentTypeId, creditNoteCode);
        var receiptCode = ReadDocumentCode(connection, _configuration.ReceiptDocumentTypeId, "RC");
        // Arguments follow FromKeys' order: credit note, receipt, then the settlement note (the
        // cash-refund code).
        return ErpPosPermissionMap.FromKeys(user.Id, user.ProfileId, user.Level, keys, creditNoteCode, receiptCode, cashRefundCode);
    }

    /// <summary>
    /// Passes as soon as any one accepted action has a matching key, checked in the given order;
    /// otherwise it throws with all the actions joined by "/".
    /// </summary>
    public void RequireDocumentAction(int documentId, ErpUserSession user, params string[] acceptedActions)
    {
        if (acceptedActions.Length == 0) throw new ArgumentException("Indique a permissão documental.", nameof(acceptedActions));
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        RequireActiveUser(connection, user);

        using var type = new OdbcCommand("SELECT FT.TIPO FROM FACTURAS AS F INNER JOIN FACTURAS_TIPO AS FT ON F.Tipo_ID=FT.ID WHERE F.ID=?", connection);
        type.Parameters.Add("@document", OdbcType.Int).Value = documentId;
        // A missing document, or one whose type code is blank, gives an empty string and the error
        // below.
        var documentType = Convert.ToString(type.ExecuteScalar())?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(documentType)) throw new InvalidOperationException("O documento já não existe no Zenvitor ERP.");

        foreach (var action in acceptedActions)
        {
            using var permission = new OdbcCommand("SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)", connection);
            permission.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
            // The pattern "DocTipo;<type>;<action>;%" needs at least a fourth part, so a key that
            // ends right after the action does not match here.
            permission.Parameters.Add("@key", OdbcType.NVarChar, 255).Value = $"DocTipo;{documentType};{action};%";
            if (Convert.ToInt32(permission.ExecuteScalar() ?? 0) > 0) return;
        }

        throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite {string.Join("/", acceptedActions)} em documentos {documentType}.");
    }

    public string ReadDocumentTypeCode(int documentTypeId)
    {
        using var connection = AccessOdbcConnectionFactory.Open(_configuration, readOnly: true);
        // An empty fallback lets callers see an unknown type id as an empty string.
        return ReadDocumentCode(connection, documentTypeId, string.Empty);
    }

    /// <summary>
    /// Valida toda a árvore de navegação necessária antes de .NET criar/alterar registos de negócio.
    /// </summary>
    public static void RequireNavigationKey(
        OdbcConnection connection,
        OdbcTransaction transaction,
        ErpUserSession user,
        string key,
        string operation)
    {
        RequireActiveUser(connection, transaction, user);
        // Matches the key itself or any key under it ("key;…"), the same rule as AllowsNavigation
        // in memory.
        using var command = new OdbcCommand(
            "SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Chave=? OR Chave Like ?) AND (Permite<>0 OR Permite Is Null)",
            connection,
            transaction);
        command.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
        command.Parameters.Add("@exact", OdbcType.NVarChar, 255).Value = key;
        command.Parameters.Add("@children", OdbcType.NVarChar, 255).Value = key + ";%";
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0) <= 0)
        {
            throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite {operation}.");
        }
    }

    public static void RequireEntityAction(
        OdbcConnection connection,
        OdbcTransaction transaction,
        ErpUserSession user,
        string legacyKey,
        string action,
        string operation)
    {
        RequireActiveUser(connection, transaction, user);
        using var command = new OdbcCommand(
            "SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND (Chave=? OR Chave Like ?) AND (Permite<>0 OR Permite Is Null)",
            connection,
            transaction);
        command.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
        command.Parameters.Add("@legacy", OdbcType.NVarChar, 255).Value = legacyKey;
        // The pattern "Entidade;%;<action>" accepts any scope. The legacy key must match exactly.
        command.Parameters.Add("@scoped", OdbcType.NVarChar, 255).Value = "Entidade;%;" + action;
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0) <= 0)
            throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite {operation}.");
    }

    public static void RequireArticleAction(
        OdbcConnection connection,
        OdbcTransaction transaction,
        ErpUserSession user,
        string action,
        string operation)
    {
        RequireActiveUser(connection, transaction, user);
        using var command = new OdbcCommand(
            "SELECT Count(*) FROM Navegador_Permissoes WHERE UTILIZADOR_PERFIL=? AND Chave Like ? AND (Permite<>0 OR Permite Is Null)",
            connection, transaction);
        command.Parameters.Add("@profile", OdbcType.Int).Value = user.ProfileId;
        // Needs an "Artigo;<scope>;<action>" key; there is no exact-key alternative here.
        command.Parameters.Add("@key", OdbcType.NVarChar, 255).Value = "Artigo;%;" + action;
        if (Convert.ToInt32(command.ExecuteScalar() ?? 0) <= 0)
            throw new InvalidOperationException($"O perfil «{user.ProfileName}» não permite {operation}.");
    }

    private static void RequireActiveUser(OdbcConnection connection, ErpUserSession user)
        => RequireActiveUser(connection, transaction: null, user);

    /// <summary>
    /// Compares live UTILIZADOR data with the session, so a change to the profile or level during a
    /// session forces a new login.
    /// </summary>
    private static void RequireActiveUser(OdbcConnection connection, OdbcTransaction? transaction, ErpUserSession user)
    {
        using var command = new OdbcCommand("SELECT PERFIL,NIVEL_ID,LOGIN_TIPO,UtilizaPOS FROM UTILIZADOR WHERE ID=?", connection, transaction);
        command.Parameters.Add("@user", OdbcType.Int).Value = user.Id;
        using var reader = command.ExecuteReader();
        // A null LOGIN_TIPO counts as 1 and is rejected; only 0 passes. UtilizaPOS must also read
        // as true.
        if (!reader.Read() || Convert.ToInt32(reader["LOGIN_TIPO"] is DBNull ? 1 : reader["LOGIN_TIPO"]) != 0 || !AsBoolean(reader["UtilizaPOS"]))
            throw new InvalidOperationException("O utilizador deixou de estar activo ou autorizado para o POS.");
        // A null PERFIL or NIVEL_ID counts as 0, which fails against any session with a non-zero
        // profile or level.
        if (Convert.ToInt32(reader["PERFIL"] is DBNull ? 0 : reader["PERFIL"]) != user.ProfileId ||
            Convert.ToInt32(reader["NIVEL_ID"] is DBNull ? 0 : reader["NIVEL_ID"]) != user.Level)
            throw new InvalidOperationException("As permissões do utilizador foram alteradas. Volte a iniciar sessão.");
    }

    private static string ReadDocumentCode(OdbcConnection connection, int id, string fallback)
    {
        using var command = new OdbcCommand("SELECT TOP 1 TIPO FROM FACTURAS_TIPO WHERE ID=?", connection);
        command.Parameters.Add("@id", OdbcType.Int).Value = id;
        var value = Convert.ToString(command.ExecuteScalar())?.Trim();
        // A missing row or a blank code returns the fallback; the code is trimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value!;
    }

    /// <summary>
    /// Accepts bool columns and numeric text: "0" gives false, while "1" or "-1" give true. Null,
    /// DBNull and text that does not parse give false.
    /// </summary>
    private static bool AsBoolean(object value)
    {
        if (value is null or DBNull) return false;
        if (value is bool b) return b;
        return decimal.TryParse(Convert.ToString(value), out var n) && n != 0m;
    }
}
