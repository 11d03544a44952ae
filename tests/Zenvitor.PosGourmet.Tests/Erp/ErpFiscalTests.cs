using System.Security.Cryptography;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.Tests.Erp;

/// <summary>
/// Fiscal issuing on the sample company: the readiness check (schema, repair of older tables, transactional write, the
/// company's signing key), the licence check that refuses every document here, and the write-and-clean-up probe.
/// One class, so the signer's key file (a static setting) is not shared between parallel tests.
/// </summary>
public sealed class ErpFiscalTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class once per test, so every test gets its own fresh database.
    /// </summary>
    private readonly ErpDatabase _erp = new(sampleCompany: true);

    public void Dispose() => _erp.Dispose();

    /// <summary>
    /// Assert.Throws demands exactly InvalidOperationException, not a subclass, and the message is
    /// compared whole.
    /// </summary>
    private void Refused(string message, Action action) => Assert.Equal(message, Assert.Throws<InvalidOperationException>(action).Message);

    [Fact]
    public void Readiness_repairs_older_tables_and_needs_the_fiscal_columns_a_private_signing_key_and_sales_documents()
    {
        _erp.AddSigningKey();
        // An older layout: FACTURAS_NUMERADOR without POR_ARMAZEM and a link table without
        // ACCOUNT_GUID or TOTAL, holding one row. Readiness must add the column and rebuild the
        // table, keeping the row as ID 4 → "LEGACY-4", TOTAL 0.
        using (var older = new ErpDatabase(sampleCompany: true, rows: """
            ALTER TABLE FACTURAS_NUMERADOR DROP COLUMN POR_ARMAZEM;
            CREATE TABLE POSGOURMET_FISCAL_LINK (ID INTEGER PRIMARY KEY AUTOINCREMENT, DOCUMENT_ID INTEGER);
            INSERT INTO POSGOURMET_FISCAL_LINK (ID, DOCUMENT_ID) VALUES (4, 12);
            """))
        {
            // The older database borrows the key written into _erp's folder.
            older.Configuration.FiscalSigningKeyPath = _erp.Configuration.FiscalSigningKeyPath;
            var ready = new AccessErpFiscalDocumentWriter(older.Configuration).ValidateReadiness();
            Assert.Equal((true, 3, "Esquema, escrita transaccional e assinatura fiscal validados."), (ready.Ready, ready.SignedDocumentTypes, ready.Message));
            Assert.Equal(new[] { "LEGACY-4", "12", "0" }, older.Row("SELECT ACCOUNT_GUID, DOCUMENT_ID, TOTAL FROM POSGOURMET_FISCAL_LINK"));
            Assert.Equal("0", older.Scalar("SELECT Count(*) FROM FACTURAS_NUMERADOR WHERE POR_ARMAZEM Is Null"));
        }

        using (var noReceiptShift = new ErpDatabase(sampleCompany: true, rows: "ALTER TABLE RECIBOS DROP COLUMN CAIXAPAG_ID;"))
            Refused("A base ERP não possui RECIBOS.CAIXAPAG_ID exigido pela emissão fiscal.",
                () => new AccessErpFiscalDocumentWriter(noReceiptShift.Configuration).ValidateReadiness());
        // No sample company here: a missing structural table is refused, not recreated.
        using (var noNumerators = new ErpDatabase(rows: "DROP TABLE FACTURAS_NUMERADOR;"))
            Refused("A tabela estrutural FACTURAS_NUMERADOR não existe e não pode ser reconstruída automaticamente.",
                () => new AccessErpFiscalDocumentWriter(noNumerators.Configuration).ValidateReadiness());

        // The key is checked in turn: empty path, missing file, then a file with only the public
        // key (ToXmlString(false)).
        var key = _erp.Configuration.FiscalSigningKeyPath;
        _erp.Configuration.FiscalSigningKeyPath = "";
        Refused("A chave de assinatura fiscal da empresa não está configurada no Zenvitor ERP.", () => new AccessErpFiscalDocumentWriter(_erp.Configuration).ValidateReadiness());
        _erp.Configuration.FiscalSigningKeyPath = _erp.File("nenhuma.xml");
        Refused("O ficheiro da chave de assinatura fiscal não foi encontrado: " + _erp.File("nenhuma.xml"), () => new AccessErpFiscalDocumentWriter(_erp.Configuration).ValidateReadiness());
        using (var rsa = RSA.Create())
            File.WriteAllText(_erp.Configuration.FiscalSigningKeyPath, rsa.ToXmlString(false));
        Refused("O ficheiro da chave de assinatura fiscal não contém a chave privada.", () => new AccessErpFiscalDocumentWriter(_erp.Configuration).ValidateReadiness());

        // With the key restored, the only remaining failure is that no type is FR, FT or PC any
        // more.
        _erp.Configuration.FiscalSigningKeyPath = key;
        _erp.Execute("UPDATE FACTURAS_TIPO SET SAFTInvoiceType='ND' WHERE SAFTInvoiceType IN ('FR', 'FT', 'PC')");
        Refused("Não existem documentos de venda fiscais configurados para o POS.", () => new AccessErpFiscalDocumentWriter(_erp.Configuration).ValidateReadiness());
        // The refused readiness checks leave no row in the link table.
        Assert.Equal("0", _erp.Scalar("SELECT Count(*) FROM POSGOURMET_FISCAL_LINK"));
    }

    [Fact]
    public void Issuing_a_document_is_refused_by_the_licence_check_with_its_message_and_nothing_is_written()
    {
        var writer = new AccessErpFiscalDocumentWriter(_erp.Configuration);
        var waiter = ErpDatabase.User(3, 1, 3);
        var invoiceReceipt = new AccessErpCatalogReader(_erp.Configuration, waiter).ReadPermittedSalesDocumentTypes().Single();
        // 2 × 912 = 1824, equal to the settlement's DocumentTotal, so the total check passes and
        // the licence refuses.
        var account = new Account { TableId = 1, ShiftId = 1, Lines = { new OrderLine { ProductId = 1, Code = "BEB001", Quantity = 2, UnitGrossPrice = 912m, VatRate = 14m } } };
        var request = new CloseAccountRequest { SalesDocumentTypeId = invoiceReceipt.Id, Settlement = new PaymentSettlement { DocumentTotal = 1824m } };
        var table = new DiningTable { Id = 1, RoomId = 1, Name = "1" };

        Refused("A licença do Zenvitor ERP não foi encontrada nesta empresa.", () => writer.Issue(account, request, invoiceReceipt, table, waiter));
        // The row carries the company's tax number, so the identity matches while the record
        // itself fails authentication.
        _erp.Execute("INSERT INTO LICENCA (HASH, CLIENTE, CONTRIBUINTE, DATAINICIO, DATAFIM) VALUES ('', 'Restaurante de Teste', '5417123450', '2020-01-01 00:00:00.000', '2020-12-31 00:00:00.000')");
        Refused("Não foi possível confirmar a autenticidade da licença do Zenvitor ERP. A emissão de documentos está bloqueada.",
            () => writer.Issue(account, request, invoiceReceipt, table, waiter));
        var licence = new AccessErpLicenseValidator(_erp.Configuration).Read();
        Assert.Equal((false, true, false), (licence.LicenseRecordAuthentic, licence.FiscalIdentityMatches, licence.CanIssueDocuments));

        // These refusals come even though the licence would refuse too, so the profile and the
        // settlement total are checked before the licence.
        Refused("O perfil do operador já não permite emitir o documento seleccionado.",
            () => writer.Issue(account, new CloseAccountRequest { SalesDocumentTypeId = 1, Settlement = request.Settlement }, new SalesDocumentType { Id = 1 }, table, waiter));
        Refused("O total da liquidação já não corresponde ao total da conta.",
            () => writer.Issue(account, new CloseAccountRequest { SalesDocumentTypeId = invoiceReceipt.Id }, invoiceReceipt, table, waiter));
        // No refusal leaves an invoice or a receipt behind.
        Assert.Equal(new[] { "0", "0" }, _erp.Row("SELECT (SELECT Count(*) FROM FACTURAS), (SELECT Count(*) FROM RECIBOS)"));
    }

    [Fact]
    public void The_write_probe_commits_an_order_on_a_free_table_from_the_ERP_template_rows_and_removes_it()
    {
        var probe = new AccessErpWriteValidator(_erp.Configuration);
        // The probe's values do not come from the template row: it reports product 1 and 912, not
        // BEB002 and 500.
        Refused("A tabela FACTURAS não contém uma linha modelo.", () => probe.ValidateCommitAndCleanup());
        _erp.Execute("INSERT INTO FACTURAS (ID, TIPO_ID, MesaID, bloqueada, Fechado, TOTAL) VALUES (40, -102, 1, -1, -1, 500)",
            "INSERT INTO FACTURAS_ITENS (ID, FACTURA_ID, P_CODIGO, QUANT, TOTAL_ITEM) VALUES (90, 40, 'BEB002', 1, 1200)");

        var result = probe.ValidateCommitAndCleanup();

        Assert.Equal((1, "1", 1, 912m, true), (result.TableId, result.TableName, result.ProductId, result.Total, result.CleanupVerified));
        // New rows take IDs above the template's 40 and 90.
        Assert.True(result.DocumentId > 40 && result.ItemId > 90);
        Assert.Equal(new[] { "1", "1" }, _erp.Row("SELECT (SELECT Count(*) FROM FACTURAS), (SELECT Count(*) FROM FACTURAS_ITENS)"));
        // With every table blocked there is no free table, even though the template is present.
        _erp.Execute("UPDATE MESAS SET Bloqueada=-1");
        Refused("Não existe uma mesa livre para o ensaio de escrita.", () => probe.ValidateCommitAndCleanup());
    }
}
