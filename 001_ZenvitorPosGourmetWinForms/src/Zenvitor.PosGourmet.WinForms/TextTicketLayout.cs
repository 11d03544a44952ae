/*
 * Builds plain-text receipts from an ordered, JSON-stored list of layout elements, each tagged
 * with a kind string. Read and Write drop elements whose kind is unknown, copy the rest and pass
 * them through EnsureRequired, so every protected block is present and enabled. RenderSale and
 * RenderErpDocument both lead into Render, which writes each element to a fixed-width ticket in
 * list order and fills placeholders from Values. RenderErpDocument first rebuilds an Account from
 * ERP document details and supplies its own tax groups. RenderPreview sends sample data down the
 * same path. A static label set by UseOperationalUnitLabel replaces "Mesa:" in text and pair
 * elements for every later render.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Zenvitor.PosGourmet.Core;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal static class TextTicketLayout
{
    /// <summary>
    /// Kind strings are compared exactly, with case, by IsValid, IsProtected and the switch in
    /// Render, so stored JSON must use these spellings.
    /// </summary>
    public const string TextKind = "Text";
    public const string PairKind = "Pair";
    public const string RuleKind = "Rule";
    public const string DottedRuleKind = "DottedRule";
    public const string BlankKind = "Blank";
    public const string ItemsKind = "Items";
    public const string TaxSummaryKind = "TaxSummary";
    public const string TotalKind = "Total";
    public const string AmountInWordsKind = "AmountInWords";
    public const string PaymentsKind = "Payments";
    public const string LogoKind = "Logo";
    public const string CompanyIdentityKind = "CompanyIdentity";
    public const string QrCodeKind = "QrCode";
    public const string LegalKind = "Legal";

    /// <summary>
    /// Shared by all renders in the process; AdaptOperationalUnitLabel leaves text untouched while
    /// this still equals "Mesa", ignoring case.
    /// </summary>
    private static string _operationalUnitLabel = "Mesa";

    public static void UseOperationalUnitLabel(string label)
    {
        // A blank label keeps the previous one; otherwise it is trimmed, so "  Quarto " makes
        // "Mesa: {MESA}" render as "Quarto: {MESA}".
        if (!string.IsNullOrWhiteSpace(label)) _operationalUnitLabel = label.Trim();
    }

    /// <summary>
    /// With no naming policy set, JSON property names are the C# property names, and reading
    /// matches them case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Fallback layout, used when stored JSON is blank, unparseable or the literal null; each call
    /// builds new element objects, and a '|' in pair text separates the left and right columns.
    /// </summary>
    public static IReadOnlyList<TextTicketElement> DefaultElements() =>
    [
        new TextTicketElement { Kind = LogoKind, Enabled = true },
        Text("ZENVITOR", "Center"),
        Element(CompanyIdentityKind),
        Element(BlankKind),
        Text("{DOCUMENTO}", "Center", true),
        Element(RuleKind),
        Pair("Mesa: {MESA}|Conta: #{CONTA}"),
        Pair("Data|{DATA}"),
        Text("Cliente: {CLIENTE}"),
        Text("NIF: {NIF}"),
        Element(RuleKind),
        Element(ItemsKind),
        Element(RuleKind),
        Element(TaxSummaryKind),
        Element(RuleKind),
        new TextTicketElement { Kind = TotalKind, Emphasized = true },
        Element(AmountInWordsKind),
        Element(PaymentsKind),
        Element(RuleKind),
        Element(QrCodeKind),
        Element(LegalKind),
        Text("Obrigado pela sua preferencia", "Center")
    ];

    public static List<TextTicketElement> Read(string? json)
    {
        List<TextTicketElement>? elements = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // Malformed JSON is swallowed and leaves elements null, so the default layout is
                // used instead of failing the print.
                elements = JsonSerializer.Deserialize<List<TextTicketElement>>(json, JsonOptions);
            }
            catch (JsonException)
            {
            }
        }

        // Null entries and unknown kinds are dropped; an empty JSON array stays empty here and
        // receives only the required blocks from EnsureRequired.
        elements = elements?.Where(IsValid).Select(element => element.Copy()).ToList()
                   ?? DefaultElements().Select(element => element.Copy()).ToList();
        EnsureRequired(elements);
        return elements;
    }

    public static string Write(IEnumerable<TextTicketElement> elements)
    {
        // Applies the same filtering and required blocks as Read, so a saved layout always
        // contains every protected block, enabled.
        var list = elements.Where(IsValid).Select(element => element.Copy()).ToList();
        EnsureRequired(list);
        return JsonSerializer.Serialize(list, JsonOptions);
    }

    public static string RenderSale(Account account, DiningTable table, ErpPosSettings settings, string? layoutJson = null)
    {
        // Passes a null fiscal unit, so the QR code falls back to settings.FiscalUnitId, and null
        // taxes, so the summary comes from CalculateTaxes over the account lines.
        return Render(account, table, settings, layoutJson, account.Total, null, null, false);
    }

    public static string RenderErpDocument(ErpDocumentDetails details, DiningTable table, ErpPosSettings settings, string? layoutJson = null, bool duplicate = false)
    {
        var header = details.Header;
        var account = new Account
        {
            ErpDocumentId = header.Id,
            SalesDocumentAbbreviation = header.Type.Split('—', 2)[0].Trim(),
            SalesDocumentNumber = header.Number,
            SalesDocumentSaftSourceDocument = header.SaftSourceDocument,
            FiscalHash = header.FiscalHash,
            CustomerName = header.Customer,
            CustomerTaxId = header.CustomerTaxId,
            ClosedAt = header.Date
        };
        account.Payments = details.Payments.Select(payment => new PaymentLine
        {
            MethodId = payment.MethodId,
            MethodName = payment.Method,
            Amount = payment.Amount,
            AllowsChange = payment.AllowsChange,
            TerminalStatus = Zenvitor.PosGourmet.Core.Domain.TerminalPaymentStatus.NotRequired
        }).ToList();
        // When no received amount is stored, it is rebuilt as payments plus change: payments of
        // 3000 and change of 400 give 3400.
        account.AmountReceived = details.AmountReceived > 0
            ? details.AmountReceived
            : details.Payments.Sum(payment => payment.Amount) + details.Change;
        account.ChangeGiven = details.Change;
        // Removed lines keep IsRemoved false and get a "[REMOVIDO] " prefix, so the Items block
        // still prints them. Unit price is the line total divided by quantity, for example 2400 /
        // 2 = 1200, and a zero quantity gives 0 to avoid dividing by zero.
        account.Lines = details.Lines.Select(line => new OrderLine
        {
            Code = line.Code,
            Description = (line.Removed ? "[REMOVIDO] " : string.Empty) + line.Description,
            Quantity = line.Quantity,
            UnitGrossPrice = line.Quantity == 0 ? 0 : line.Total / line.Quantity,
            VatRate = line.TaxRate,
            IsRemoved = false
        }).ToList();
        // Uses the stored base and tax amounts of non-removed lines, grouped by tax type and rate
        // and sorted by rate, so Render never recomputes taxes for ERP documents.
        var taxes = details.Lines
            .Where(line => !line.Removed)
            .GroupBy(line => (line.TaxTypeId, line.TaxRate))
            .Select(group => new TicketTaxGroup(
                group.Key.TaxTypeId,
                group.Key.TaxRate,
                group.Sum(line => line.TaxBase),
                group.Sum(line => line.TaxAmount)))
            .OrderBy(group => group.Rate)
            .ToList();
        return Render(account, table, settings, layoutJson, header.Total, header.FiscalUnitId, taxes, duplicate);
    }

    /// <summary>
    /// documentTotal drives the TOTAL line, the amount in words and {TOTAL}. A null fiscalUnitId
    /// falls back to settings, and null documentTaxes triggers CalculateTaxes.
    /// </summary>
    private static string Render(Account account, DiningTable table, ErpPosSettings settings, string? layoutJson, decimal documentTotal, int? fiscalUnitId, IReadOnlyList<TicketTaxGroup>? documentTaxes, bool duplicate)
    {
        var ticket = new FixedWidthTicket(settings.Printing.TextColumns);
        if (duplicate)
        {
            // The duplicate banner comes before every layout element, the logo included.
            ticket.EmphasisCenter("DUPLICADO").Rule();
        }
        var values = Values(account, table, settings, documentTotal);
        // An explicit layoutJson takes precedence over the layout stored in settings.
        var elements = Read(layoutJson ?? settings.Printing.SalesTicketLayoutJson);
        // Disabled text, pair, rule, blank, payments and logo elements are skipped, while
        // protected kinds print regardless of their flag.
        foreach (var element in elements.Where(static element => element.Enabled || IsProtected(element.Kind)))
        {
            switch (element.Kind)
            {
                case TextKind:
                    // The label is adapted before placeholders are expanded, so a "Mesa:" inside a
                    // substituted value such as a customer name is not rewritten.
                    var text = Expand(AdaptOperationalUnitLabel(element.Text), values);
                    if (element.Emphasized)
                    {
                        // Alignment is compared without case; any value other than Center or
                        // Right, including "Left", prints left-aligned.
                        if (element.Alignment.Equals("Center", StringComparison.OrdinalIgnoreCase)) ticket.EmphasisCenter(text);
                        else if (element.Alignment.Equals("Right", StringComparison.OrdinalIgnoreCase)) ticket.EmphasisRight(text);
                        else ticket.Emphasis(text);
                    }
                    else
                    {
                        if (element.Alignment.Equals("Center", StringComparison.OrdinalIgnoreCase)) ticket.Center(text);
                        else if (element.Alignment.Equals("Right", StringComparison.OrdinalIgnoreCase)) ticket.Right(text);
                        else ticket.Text(text);
                    }
                    break;
                case PairKind:
                {
                    // Splits only at the first '|', so "A|B|C" gives left "A" and right "B|C", and
                    // text with no '|' leaves the right column empty.
                    var parts = AdaptOperationalUnitLabel(element.Text).Split('|', 2);
                    var left = Expand(parts[0], values);
                    var right = Expand(parts.Length > 1 ? parts[1] : string.Empty, values);
                    if (element.Emphasized) ticket.EmphasisLeftRight(left, right);
                    else ticket.LeftRight(left, right);
                    break;
                }
                case RuleKind:
                    ticket.Rule();
                    break;
                case DottedRuleKind:
                    ticket.DottedRule();
                    break;
                case BlankKind:
                    ticket.Blank();
                    break;
                case ItemsKind:
                    ticket.ItemHeader();
                    // Only modifiers flagged ShowOnDocument are passed with each non-removed line.
                    foreach (var line in account.Lines.Where(static line => !line.IsRemoved))
                    {
                        ticket.Item(line.Quantity, line.Description, line.Total, line.Modifiers.Where(static modifier => modifier.ShowOnDocument).Select(static modifier => modifier.Description));
                    }
                    break;
                case TaxSummaryKind:
                    PrintTaxSummary(ticket, documentTaxes ?? CalculateTaxes(account));
                    break;
                case TotalKind:
                    if (element.Emphasized) ticket.EmphasisMoney("TOTAL DO DOCUMENTO", documentTotal);
                    else ticket.Money("TOTAL DO DOCUMENTO", documentTotal);
                    break;
                case AmountInWordsKind:
                    // Formats documentTotal with the same call that fills {VALOR_EXTENSO},
                    // independent of the element's own text.
                    ticket.Text("Valor por extenso: " + PortugueseAmountInWords.Format(documentTotal, "Kwanza", "Kwanzas"));
                    break;
                case PaymentsKind:
                    PrintPayments(ticket, account);
                    break;
                case LogoKind:
                    // The logo prints only when settings enable it, even if the layout element is
                    // enabled.
                    if (settings.Printing.LogoEnabled) ticket.Logo(settings.Printing.LogoFilePath);
                    break;
                case CompanyIdentityKind:
                    // CompanyIdentity is protected and always inserted, so every render reaches
                    // this check, and a failure throws before any identity line is written,
                    // aborting the whole ticket.
                    EnsureLicensedIdentity(settings);
                    ticket.Center(settings.CompanyName.Trim()).Center("NIF: " + settings.CompanyTaxId.Trim());
                    break;
                case QrCodeKind:
                    // SaleDocumentNumber returns empty unless the number contains '/' or '@'; an
                    // empty payload prints a notice instead of a QR code.
                    var payload = FiscalDocumentQrCode.BuildPayload(
                        settings.CompanyTaxId,
                        fiscalUnitId ?? settings.FiscalUnitId,
                        SaleDocumentNumber(account));
                    if (payload.Length > 0) ticket.QrCode(payload);
                    else ticket.Center("SEM QR FISCAL - DOCUMENTO NAO EMITIDO NO ERP");
                    break;
                case LegalKind:
                    ticket.Center("Bens foram colocados à disposição do adquirente a data do documento");
                    // The source-document value stored on the account wins; otherwise it comes
                    // from the configured document type whose Id matches the account's
                    // SalesDocumentTypeId, and may end up null.
                    var saft = !string.IsNullOrWhiteSpace(account.SalesDocumentSaftSourceDocument)
                        ? account.SalesDocumentSaftSourceDocument
                        : settings.Documents.FirstOrDefault(document => document.Id == account.SalesDocumentTypeId)?.SaftSourceDocument;
                    ticket.Center(ZenvitorLegalPrintText.Build(saft, account.FiscalHash, settings.ErpVersion));
                    break;
            }
        }
        return ticket.ToString();
    }

    /// <summary>
    /// Builds a fixed sample account and settings so the layout editor can show output. The column
    /// count comes from the paper width, and the identity fields are filled so the licence check in
    /// Render passes.
    /// </summary>
    public static string RenderPreview(string json, int paperWidthMillimeters, bool logoEnabled = false, string? logoFilePath = null)
    {
        var account = new Account
        {
            Number = 27,
            CustomerName = "Cliente de exemplo",
            CustomerTaxId = "5001234567",
            SalesDocumentAbbreviation = "FR",
            SalesDocumentNumber = "FR 2026/000027",
            SalesDocumentSaftSourceDocument = "SalesInvoices",
            FiscalHash = "A123456789B123456789C123456789D123456789",
            ClosedAt = DateTime.Now,
            Lines =
            [
                new OrderLine { Quantity = 2, Description = "Café expresso", UnitGrossPrice = 1200m, VatRate = 14m },
                new OrderLine { Quantity = 1, Description = "Água mineral 50cl", UnitGrossPrice = 1000m, VatRate = 14m }
            ],
            Payments = [new PaymentLine { MethodName = "Numerário", Amount = 3400m }]
        };
        var settings = new ErpPosSettings
        {
            CompanyName = "EMPRESA ZENVITOR",
            CompanyTaxId = "5001234567",
            LicenseHash = new string('a', 64),
            LicenseIdentityVerified = true,
            FiscalUnitId = 1,
            ErpVersion = "8.0.0",
            Printing = new PosPrintSettings
            {
                TextPaperWidthMillimeters = paperWidthMillimeters,
                TextColumns = AccessErpPosSettingsManager.ColumnsForPaperWidth(paperWidthMillimeters),
                SalesTicketLayoutJson = json ?? string.Empty,
                LogoEnabled = logoEnabled,
                LogoFilePath = logoFilePath ?? string.Empty
            }
        };
        return RenderSale(account, new DiningTable { Name = "ESPLANADA 4" }, settings, json);
    }

    /// <summary>
    /// These seven kinds cannot be disabled or left out; text, pair, both rules, blank, payments
    /// and logo remain optional.
    /// </summary>
    public static bool IsProtected(string kind) =>
        kind == CompanyIdentityKind
        || kind == ItemsKind
        || kind == TaxSummaryKind
        || kind == TotalKind
        || kind == AmountInWordsKind
        || kind == QrCodeKind
        || kind == LegalKind;

    /// <summary>
    /// Labels for a layout editor: pair text shows '|' as " / ", and any unmatched kind falls back
    /// to the raw kind string.
    /// </summary>
    public static string DisplayName(TextTicketElement element) => element.Kind switch
    {
        TextKind => "TEXTO  •  " + element.Text,
        PairKind => "DUAS COLUNAS  •  " + element.Text.Replace("|", " / "),
        RuleKind => "SEPARADOR CONTÍNUO",
        DottedRuleKind => "SEPARADOR PONTILHADO",
        BlankKind => "ESPAÇO EM BRANCO",
        ItemsKind => "ARTIGOS  •  bloco obrigatório",
        TaxSummaryKind => "RESUMO DE IMPOSTOS  •  bloco obrigatório",
        TotalKind => "TOTAL  •  bloco obrigatório",
        AmountInWordsKind => "VALOR POR EXTENSO  •  bloco obrigatório",
        PaymentsKind => "PAGAMENTOS E TROCO",
        LogoKind => "LOGÓTIPO  •  opcional",
        CompanyIdentityKind => "EMPRESA LICENCIADA E NIF  •  bloco obrigatório",
        QrCodeKind => "QR CODE FISCAL  •  bloco obrigatório",
        LegalKind => "TEXTO LEGAL ZENVITOR  •  bloco obrigatório",
        _ => element.Kind
    };

    /// <summary>
    /// Keys include their braces and match without case. "dd/MM/yyyy" and N2 take separators from
    /// the current culture. {PAGO}, {ENTREGUE} and {RECEBIDO} all show the same received amount.
    /// </summary>
    private static Dictionary<string, string> Values(Account account, DiningTable table, ErpPosSettings settings, decimal documentTotal) => new(StringComparer.OrdinalIgnoreCase)
    {
        ["{EMPRESA}"] = string.IsNullOrWhiteSpace(settings.CompanyName) ? "ZENVITOR" : settings.CompanyName,
        ["{EMPRESA_NIF}"] = settings.CompanyTaxId,
        ["{DOCUMENTO}"] = !string.IsNullOrWhiteSpace(account.SalesDocumentNumber)
            ? account.SalesDocumentNumber
            : string.IsNullOrWhiteSpace(account.SalesDocumentAbbreviation)
                ? "DOCUMENTO DE VENDA"
                : account.SalesDocumentAbbreviation,
        ["{MESA}"] = table.LocationName,
        ["{CONTA}"] = (account.ErpDocumentId > 0 ? account.ErpDocumentId : account.Number).ToString(CultureInfo.InvariantCulture),
        ["{DATA}"] = (account.ClosedAt ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm"),
        ["{CLIENTE}"] = account.CustomerName,
        ["{NIF}"] = Zenvitor.PosGourmet.Core.Domain.PosCustomerDefaults.NormalizeTaxId(account.CustomerId, account.CustomerName, account.CustomerTaxId),
        ["{TOTAL}"] = documentTotal.ToString("N2") + " Kz",
        ["{PAGO}"] = account.AmountReceived.ToString("N2") + " Kz",
        ["{ENTREGUE}"] = account.AmountReceived.ToString("N2") + " Kz",
        ["{RECEBIDO}"] = account.AmountReceived.ToString("N2") + " Kz",
        ["{TROCO}"] = account.ChangeGiven.ToString("N2") + " Kz",
        ["{VALOR_EXTENSO}"] = PortugueseAmountInWords.Format(documentTotal, "Kwanza", "Kwanzas")
    };

    /// <summary>
    /// Excess cash over the payments is folded into the first payment that allows change. With cash
    /// 3000, 3400 received and change 400, the cash line shows 3400 and TROCO shows 400. A
    /// card-only 3000 payment prints 3000, then ENTREGUE 3400, then TROCO 400.
    /// </summary>
    private static void PrintPayments(FixedWidthTicket ticket, Account account)
    {
        // Payments that do not count as received, or have no positive amount, are neither printed
        // nor summed.
        var visiblePayments = account.Payments
            .Where(payment => payment.CountsAsReceived && payment.Amount > 0)
            .ToList();
        var paymentsTotal = Zenvitor.PosGourmet.Core.Domain.Money.Round(
            visiblePayments.Sum(payment => payment.Amount));
        // Without a stored received amount, it is rebuilt from the printed payments plus the
        // change given.
        var receivedTotal = account.AmountReceived > 0
            ? Zenvitor.PosGourmet.Core.Domain.Money.Round(account.AmountReceived)
            : Zenvitor.PosGourmet.Core.Domain.Money.Round(paymentsTotal + account.ChangeGiven);
        // Clamped at zero so a shortfall never lowers a printed payment.
        var overpayment = Math.Max(0, Zenvitor.PosGourmet.Core.Domain.Money.Round(
            receivedTotal - paymentsTotal));
        var changePayment = visiblePayments.FirstOrDefault(payment => payment.AllowsChange);

        foreach (var payment in visiblePayments)
        {
            var printedAmount = payment.Amount;
            // Quando o cliente entrega mais do que a dívida, o excesso continua a ser dinheiro
            // recebido. Se o método aceita troco, imprimimos esse excesso como parte do pagamento.
            // Caso contrário, o excesso aparece numa linha ENTREGUE e TROCO fica na última linha.
            if (ReferenceEquals(payment, changePayment))
                printedAmount = Zenvitor.PosGourmet.Core.Domain.Money.Round(printedAmount + overpayment);
            ticket.Money(payment.MethodName, printedAmount);
        }
        if (overpayment > 0 && changePayment is null)
            ticket.Money("ENTREGUE", receivedTotal);
        if (account.ChangeGiven > 0)
            ticket.Money("TROCO", account.ChangeGiven);
    }

    /// <summary>
    /// Keys are escaped so braces match literally, and the evaluator inserts values verbatim, so a
    /// '$' in a customer name is not read as a substitution pattern.
    /// </summary>
    private static string Expand(string text, IReadOnlyDictionary<string, string> values)
    {
        foreach (var item in values) text = Regex.Replace(text, Regex.Escape(item.Key), _ => item.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    private static string AdaptOperationalUnitLabel(string text)
    {
        // Replaces "Mesa:" ignoring case with the configured label and a colon, so "MESA: {MESA}"
        // becomes "Quarto: {MESA}" when the label is "Quarto".
        return _operationalUnitLabel.Equals("Mesa", StringComparison.OrdinalIgnoreCase)
            ? text
            : Regex.Replace(text, "Mesa:", _ => _operationalUnitLabel + ":", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Inserts missing protected blocks next to their companions and enables them all. An empty
    /// list becomes CompanyIdentity, Items, TaxSummary, Total, AmountInWords, QrCode, Legal.
    /// </summary>
    private static void EnsureRequired(List<TextTicketElement> elements)
    {
        // A text element holding only {EMPRESA} would repeat the name that CompanyIdentity prints,
        // so it is removed.
        elements.RemoveAll(element => element.Kind == TextKind && element.Text.Trim().Equals("{EMPRESA}", StringComparison.OrdinalIgnoreCase));
        if (elements.All(element => element.Kind != CompanyIdentityKind))
        {
            var logoIndex = elements.FindIndex(element => element.Kind == LogoKind);
            // Placed right after the logo when one exists, else at the top.
            elements.Insert(logoIndex < 0 ? 0 : logoIndex + 1, Element(CompanyIdentityKind));
        }
        if (elements.All(element => element.Kind != ItemsKind))
            elements.Add(Element(ItemsKind));
        if (elements.All(element => element.Kind != TaxSummaryKind))
        {
            var totalIndex = elements.FindIndex(element => element.Kind == TotalKind);
            // Inserted before the total, or appended when there is no total yet.
            elements.Insert(totalIndex < 0 ? elements.Count : totalIndex, Element(TaxSummaryKind));
        }
        if (elements.All(element => element.Kind != TotalKind))
            elements.Add(new TextTicketElement { Kind = TotalKind, Emphasized = true });
        if (elements.All(element => element.Kind != AmountInWordsKind))
        {
            var totalIndex = elements.FindIndex(element => element.Kind == TotalKind);
            // Looked up after the total has been guaranteed, so it lands directly below it.
            elements.Insert(totalIndex < 0 ? elements.Count : totalIndex + 1, Element(AmountInWordsKind));
        }
        if (elements.All(element => element.Kind != QrCodeKind)) elements.Add(Element(QrCodeKind));
        if (elements.All(element => element.Kind != LegalKind))
        {
            var qrIndex = elements.FindIndex(element => element.Kind == QrCodeKind);
            // Goes directly below the QR code, which was appended just before if missing.
            elements.Insert(qrIndex < 0 ? elements.Count : qrIndex + 1, Element(LegalKind));
        }
        // Protected elements are enabled even when stored JSON said otherwise.
        foreach (var element in elements.Where(element => IsProtected(element.Kind))) element.Enabled = true;
    }

    /// <summary>
    /// The null-conditional turns null entries into a failed pattern match instead of an exception.
    /// </summary>
    private static bool IsValid(TextTicketElement? element) => element?.Kind is TextKind or PairKind or RuleKind or DottedRuleKind or BlankKind or CompanyIdentityKind or ItemsKind or TaxSummaryKind or TotalKind or AmountInWordsKind or PaymentsKind or LogoKind or QrCodeKind or LegalKind;

    private static void EnsureLicensedIdentity(ErpPosSettings settings)
    {
        // Any one of the four failures blocks printing, so a verified flag with an empty company
        // name still throws.
        if (!settings.LicenseIdentityVerified
            || string.IsNullOrWhiteSpace(settings.LicenseHash)
            || string.IsNullOrWhiteSpace(settings.CompanyName)
            || string.IsNullOrWhiteSpace(settings.CompanyTaxId))
        {
            throw new InvalidOperationException(
                "A identidade da licença Zenvitor não foi autenticada. A impressão TXT do documento foi bloqueada para impedir a emissão com nome ou NIF incorretos.");
        }
    }

    /// <summary>
    /// Backs the tax out of gross line totals per rate: lines totalling 3400 at 14% give a base of
    /// 3400 / 1.14 ≈ 2982.46 and a tax of ≈ 417.54, unrounded, with the type id set to 0.
    /// </summary>
    private static IReadOnlyList<TicketTaxGroup> CalculateTaxes(Account account)
    {
        return account.Lines.Where(static line => !line.IsRemoved)
            .GroupBy(static line => line.VatRate)
            .Select(static group =>
            {
                var total = group.Sum(static line => line.Total);
                // A zero rate treats the whole total as the base, with no tax.
                var @base = group.Key == 0 ? total : total / (1 + group.Key / 100m);
                return new TicketTaxGroup(0, group.Key, @base, total - @base);
            })
            .OrderBy(static group => group.Rate)
            .ToList();
    }

    private static void PrintTaxSummary(FixedWidthTicket ticket, IReadOnlyList<TicketTaxGroup> taxes)
    {
        // An empty list prints nothing, not even the heading.
        if (taxes.Count == 0) return;
        ticket.Text("RESUMO DE IMPOSTOS").DottedRule();
        foreach (var tax in taxes)
        {
            ticket
                .LeftRight(tax.Rate == 0 ? "IVA 0% / ISENTO" : $"IVA {tax.Rate:0.##}%", string.Empty)
                .Money("  INCIDÊNCIA", tax.Base)
                .Money("  IMPOSTO", tax.Tax);
        }
    }

    private static string SaleDocumentNumber(Account account)
    {
        var value = string.IsNullOrWhiteSpace(account.SalesDocumentNumber)
            ? account.SalesDocumentAbbreviation?.Trim() ?? string.Empty
            : account.SalesDocumentNumber.Trim();
        // Values without '/' or '@', such as a bare abbreviation, return empty, which makes Render
        // print the no-QR notice.
        return value.Contains('/') || value.Contains('@') ? value : string.Empty;
    }

    private static TextTicketElement Element(string kind) => new() { Kind = kind };
    /// <summary>
    /// Text elements default to left alignment and no emphasis.
    /// </summary>
    private static TextTicketElement Text(string text, string alignment = "Left", bool emphasized = false) => new()
    { Kind = TextKind, Text = text, Alignment = alignment, Emphasized = emphasized };
    private static TextTicketElement Pair(string text) => new() { Kind = PairKind, Text = text };

    /// <summary>
    /// Rate is the grouping and sort key; TypeId is 0 for groups computed from sale lines.
    /// </summary>
    private sealed record TicketTaxGroup(int TypeId, decimal Rate, decimal Base, decimal Tax);
}
