/*
 * Account-level actions of the POS main form: open the account management dialog, split, merge,
 * move to another table, start a new account and close an account with payment. Every action runs
 * through Execute, so throwing InvalidOperationException is how a step aborts and shows its
 * message to the operator. Closing reserves the account under an operation lock keyed by a fresh
 * Guid, may move it to the current shift, and then runs the payment dialog while a timer renews
 * the lock. It can then issue a fiscal document, close the account, queue WhatsApp and print, and
 * the lock is released in a finally block. EnsureOpenShiftForSales refreshes the visibility scope,
 * zone and active shift that the other methods read.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Reloads the account through the current visibility scope and opens the operations dialog.
    /// Nothing changes on screen unless the dialog returns OK with a non-null Result.
    /// </summary>
    private void OpenAccountOperations()
    {
        if (!_accountId.HasValue) return;
        Execute(() =>
        {
            var account = _service.GetVisibleAccount(_accountId!.Value, _accountVisibilityScope);
            using var dialog = new AccountOperationsForm(_service, account, _user, _settingsManager, _productManager?.PriceLists, _accountVisibilityScope);
            if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.Result is null) return;
            // Picks the account to show next: the left account if it is still open, otherwise the
            // right one if it exists and is open, otherwise the table view. Example: left closed
            // and right open shows the right account; both closed calls ShowTables.
            var remaining = dialog.Result.LeftAccount.IsClosed
                ? dialog.Result.RightAccount is { IsClosed: false } ? dialog.Result.RightAccount : null
                : dialog.Result.LeftAccount;
            PosMessageBox.Show(this, $"{dialog.Result.Log.Operation} confirmada.\n\nRegisto: {dialog.Result.Log.CreatedAt:dd/MM/yyyy HH:mm:ss}",
                "Gestão da conta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (remaining is null) ShowTables(); else ShowAccount(remaining.Id);
        });
    }

    /// <summary>
    /// The dialog's Selections go to SplitAccount, which returns the newly created account. The
    /// view then moves to that new account rather than the original, and the number is zero-padded
    /// to four digits, e.g. 7 becomes 0007.
    /// </summary>
    private void SplitCurrentAccount()
    {
        if (!_accountId.HasValue) return;
        Execute(() =>
        {
            var account = _service.GetAccount(_accountId.Value);
            using var dialog = new SplitAccountDialog(account);
            if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK) return;
            var newAccount = _service.SplitAccount(account.Id, dialog.Selections);
            PosMessageBox.Show(this, $"Nova conta #{newAccount.Number:0000} criada na mesa {_service.GetTable(newAccount.TableId).Name}.\n\nTotal transferido: {newAccount.Total:N2} Kz",
                "Dividir conta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowAccount(newAccount.Id);
        });
    }

    /// <summary>
    /// Merge candidates are the other open accounts on the same table within the visibility scope.
    /// With none, the throw is turned into a warning by Execute. MergeAccounts runs only after a
    /// selection and an explicit Yes, and the view ends on the destination account.
    /// </summary>
    private void MergeCurrentAccount()
    {
        if (!_accountId.HasValue) return;
        Execute(() =>
        {
            var source = _service.GetAccount(_accountId.Value);
            var destinations = _service.GetOpenAccounts(source.TableId, _accountVisibilityScope)
                .Where(x => x.Id != source.Id)
                .ToList();
            if (destinations.Count == 0)
                throw new InvalidOperationException("Não existe outra conta aberta nesta mesa para receber a junção.");
            using var dialog = new AccountSelectionDialog(destinations);
            if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedAccount is null) return;
            var destination = dialog.SelectedAccount;
            if (PosMessageBox.Show(this, $"Juntar a conta #{source.Number:0000} à conta #{destination.Number:0000}?\n\nTodas as linhas passarão para a conta de destino e a conta de origem será encerrada.",
                "Juntar contas", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _service.MergeAccounts(source.Id, destination.Id);
            PosMessageBox.Show(this, $"As contas foram unidas na conta #{destination.Number:0000}.",
                "Juntar contas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowAccount(destination.Id);
        });
    }

    /// <summary>
    /// Offers every table in every room except the account's own table, blocked tables and tables
    /// with restricted accounts. An empty list aborts with a message before any dialog is shown.
    /// </summary>
    private void ChangeCurrentAccountTable()
    {
        if (!_accountId.HasValue) return;
        Execute(() =>
        {
            var account = _service.GetAccount(_accountId.Value);
            // Room names are looked up by Id for each table. ToDictionary throws if two rooms
            // share an Id, and a table whose RoomId is missing gets the label "Sala".
            var roomNames = _service.Rooms.ToDictionary(x => x.Id, x => x.Name);
            var tables = _service.Rooms
                .SelectMany(room => _service.GetTables(room.Id, _accountVisibilityScope))
                .Where(x => x.Table.Id != account.TableId && !x.Table.IsBlocked && !x.HasRestrictedAccounts)
                .Select(x => (x.Table, roomNames.GetValueOrDefault(x.Table.RoomId, "Sala"), x.OpenAccounts, x.HasExternalAccounts))
                .ToList();
            if (tables.Count == 0)
                throw new InvalidOperationException("Não existem mesas disponíveis para a troca.");
            using var dialog = new TableSelectionDialog(tables);
            if (ModalMask.ShowDialog(dialog, this) != DialogResult.OK || dialog.SelectedTable is null) return;
            var destination = dialog.SelectedTable;
            if (PosMessageBox.Show(this, $"Trocar a conta #{account.Number:0000} para a mesa {destination.Name}?",
                "Trocar mesa", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _service.ChangeAccountTable(account.Id, destination.Id, false);
            ShowAccount(account.Id);
        });
    }

    /// <summary>
    /// Requires an open shift first; EnsureOpenShiftForSales throws when an operations manager
    /// exists but no shift is open. If every line is removed, or the account has no lines at all
    /// (All is true on an empty list), it returns to the table view instead of opening another
    /// account on the table.
    /// </summary>
    private void NewAccount()
    {
        Execute(() =>
        {
            var shift = EnsureOpenShiftForSales();
            var account = _service.GetAccount(_accountId!.Value);
            if (account.Lines.All(x => x.IsRemoved))
            {
                ShowTables();
                return;
            }
            SetAccountAccessMetadata(account.Id, shift);
            ShowNewAccount(account.TableId, false);
        });
    }

    /// <summary>
    /// Payment flow: reserve the lock, optionally transfer shift, validate licence, send pending
    /// lines, run the payment dialog under a lock heartbeat, then issue, close, notify and print.
    /// </summary>
    private void CloseCurrentAccount()
    {
        Execute(() =>
        {
            var destinationShift = EnsureOpenShiftForSales();
            var account = _service.GetAccount(_accountId!.Value);
            // One operation id ties together acquire, renew, purpose change, shift transfer and
            // release of the same reservation.
            var paymentOperationId = Guid.NewGuid();
            var reservedAccount = ReserveAccountForPayment(account, paymentOperationId);
            // Null means the user declined to take over a lock held elsewhere. Returning here,
            // before the try, avoids releasing a lock this operation never acquired.
            if (reservedAccount is null) return;
            account = reservedAccount;
            // Everything after the reservation is inside this try, so the lock is released on
            // every return and exception below.
            try
            {
                // Returns the account unchanged, the transferred account, or null when the
                // operator refuses the shift transfer.
                var recoveredAccount = RecoverAccountForPayment(account, destinationShift, paymentOperationId);
                if (recoveredAccount is null) return;
                account = recoveredAccount;
                _fiscalDocumentWriter?.ValidateLicenseForDocumentClosing();
                // Unsent lines must be sent before paying; answering No aborts the close, and the
                // account stays open.
                if (account.PendingLines > 0)
                {
                    if (PosMessageBox.Show(this, "Existem itens novos ainda não enviados.\n\nDeseja enviar antes de fechar a conta?",
                        "Fecho de conta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    SendPendingOrder(account);
                }
                var table = _service.GetTable(account.TableId);
                if (_service.SalesDocumentTypes.Count == 0)
                    throw new InvalidOperationException("O seu perfil não possui permissão para emitir documentos de venda no POS.");
                PaymentTerminalSetting? paymentTerminal = null;
                if (_settingsManager is not null)
                    paymentTerminal = _settingsManager.Read().PaymentTerminal;
                // The final callback re-validates stock for the document type chosen inside the
                // dialog, so a change of type is checked before the request is accepted.
                using (var dialog = new PaymentDialog(account, table, _service.SalesDocumentTypes, _service.PaymentMethods, _customerManager, _hotelReader, paymentTerminal, _settingsManager, _fiscalDocumentWriter is null, _whatsAppService, _user, _permissions, "", null, document => RefreshAndValidateAccountStock(account, document!.Id)))
                {
                    Exception? reservationLoss = null;
                    // Every 30 seconds the lock is renewed against the account's UpdatedAt. The
                    // Tick runs on the UI thread while the modal dialog pumps messages. On failure
                    // it records the exception and force-cancels the dialog.
                    using var heartbeat = new System.Windows.Forms.Timer { Interval = 30_000 };
                    heartbeat.Tick += (_, _) =>
                    {
                        try { _service.RenewAccountOperationLock(account.Id, account.UpdatedAt, paymentOperationId); }
                        catch (Exception ex)
                        {
                            reservationLoss = ex;
                            heartbeat.Stop();
                            dialog.DialogResult = DialogResult.Cancel;
                            dialog.Close();
                        }
                    };
                    heartbeat.Start();
                    var paymentAccepted = ModalMask.ShowDialog(dialog, this);
                    heartbeat.Stop();
                    // Checked before the dialog result, because a lost lock also produces Cancel
                    // and must report an error rather than exit silently.
                    if (reservationLoss is not null)
                        throw new InvalidOperationException("A conta deixou de estar reservada para este posto. O pagamento não foi gravado.\n\n" + reservationLoss.Message);
                    if (paymentAccepted != DialogResult.OK) return;
                    if (dialog.Request is null) return;
                    // An account already linked to an ERP document is registered again before
                    // validation so the service sees the committed issue.
                    if (account.ErpDocumentId > 0)
                        _service.RegisterCommittedFiscalIssue(account.Id, account.ErpDocumentId, account.SalesDocumentNumber, account.FiscalHash);
                    _service.ValidateCloseAccount(account.Id, dialog.Request);
                    // First throws if the request names a document type not in SalesDocumentTypes.
                    var selectedDocumentType = _service.SalesDocumentTypes.First(x => x.Id == dialog.Request.SalesDocumentTypeId);
                    // With ERP operations configured but no fiscal writer, closing is refused so
                    // no sale is recorded without a fiscal document.
                    if (_operationsManager is not null && _fiscalDocumentWriter is null)
                        throw new InvalidOperationException("A emissão fiscal no ERP não está configurada. A conta permaneceu aberta.");
                    if (_fiscalDocumentWriter is not null)
                    {
                        // The lock purpose is switched to fiscal issuance before the issue call.
                        // The returned id, number and hash are registered, and the account is
                        // reloaded so closing and printing use the fiscal data.
                        _service.ChangeAccountOperationLockPurpose(account.Id, account.UpdatedAt, paymentOperationId, "emissão fiscal");
                        var fiscalIssue = PosWaitOverlay.RunStartup(RectangleToScreen(ClientRectangle), "A emitir o documento no Zenvitor ERP…",
                            () => _fiscalDocumentWriter.Issue(account, dialog.Request, selectedDocumentType, table, _user));
                        _service.RegisterCommittedFiscalIssue(account.Id, fiscalIssue.DocumentId, fiscalIssue.DocumentNumber, fiscalIssue.FiscalHash);
                        account = _service.GetAccount(account.Id);
                    }
                    // CloseAccount returns the TotalReceived and Change shown in the final
                    // message.
                    var result = _service.CloseAccount(account.Id, dialog.Request);
                    if (dialog.Request.SendByWhatsApp && _whatsAppService is not null)
                    {
                        // Queuing is best effort: a false result only logs the skip reason, and
                        // the account stays closed.
                        if (!WhatsAppBackgroundSender.TryQueue(_whatsAppService, account.CustomerPhone,
                            BuildSalesWhatsAppText(account, table), $"fecho da conta #{account.Number:0000}", out var skip))
                            AppDiagnostics.Log(new InvalidOperationException(skip), $"WhatsApp no fecho da conta #{account.Number:0000}");
                    }
                    // Stays empty unless printing produced a result or failed, and is appended to
                    // the final confirmation.
                    var printStatus = string.Empty;
                    if (_settingsManager is not null)
                    {
                        try
                        {
                            var settings = _settingsManager.Read();
                            ErpDocumentDetails? documentDetails = null;
                            // The ERP document is read back so the printed document carries the
                            // ERP number, SAF-T source document and fiscal hash, copied onto the
                            // account object before printing.
                            if (account.ErpDocumentId > 0 && _reportReader is not null)
                            {
                                documentDetails = _reportReader.ReadDocument(account.ErpDocumentId);
                                account.SalesDocumentNumber = documentDetails.Header.Number;
                                account.SalesDocumentSaftSourceDocument = documentDetails.Header.SaftSourceDocument;
                                account.FiscalHash = documentDetails.Header.FiscalHash;
                            }
                            var printResult = SalesDocumentPrinter.PrintIfConfigured(account, table, settings, documentDetails);
                            if (printResult is not null) printStatus = "\n\n" + PrintConfirmation("Documento enviado para a impressora.", printResult);
                        }
                        catch (Exception ex)
                        {
                            // A print failure is logged and reported, but the account has already
                            // been closed at this point.
                            AppDiagnostics.Log(ex, $"Impressão no fecho da conta #{account.Number:0000}");
                            printStatus = "\n\nA conta foi fechada, mas a impressão falhou: " + ex.Message;
                        }
                    }
                    PosMessageBox.Show(this,
                        $"Conta #{account.Number:0000} fechada com sucesso.\n\nDocumento: {account.SalesDocumentAbbreviation}\nRecebido: {result.TotalReceived:N2} Kz\nTroco: {result.Change:N2} Kz{printStatus}",
                        "Fecho de conta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    ShowTables();
                }
            }
            finally { _service.ReleaseAccountOperationLock(account.Id, paymentOperationId); }
        });
    }

    /// <summary>
    /// Acquires the lock for this station, falling back to the machine name, and returns the
    /// reloaded account. On InvalidOperationException, users below level 3, or a failure with no
    /// lock details, get the exception rethrown. Otherwise the operator sees who holds the lock and
    /// can take it over, and the purpose is prefixed to mark an administrative takeover. Returns
    /// null when the takeover is declined.
    /// </summary>
    private PosGourmet.Core.Domain.Account? ReserveAccountForPayment(PosGourmet.Core.Domain.Account account, Guid operationId, string purpose = "pagamento")
    {
        var station = _operationsManager?.CurrentWorkstation ?? Environment.MachineName;
        try
        {
            _service.AcquireAccountOperationLock(account.Id, account.UpdatedAt, operationId, station,
                _user.Id, _user.DisplayName, purpose);
            return _service.GetAccount(account.Id);
        }
        catch (InvalidOperationException)
        {
            var lockDetails = _service.GetAccountOperationLock(account.Id);
            if (lockDetails is null || _user.Level < 3) throw;
            // Whole minutes are truncated: 2.7 minutes becomes "2 minuto(s)", and anything under
            // one minute shows "menos de um minuto". Elapsed time is measured against local
            // DateTime.Now.
            var elapsed = DateTime.Now - lockDetails.AcquiredAt;
            var duration = elapsed.TotalMinutes >= 1
                ? $"{Math.Max(1, (int)elapsed.TotalMinutes)} minuto(s)"
                : "menos de um minuto";
            var message = "Conta em utilização noutro posto\n\n"
                + $"Posto: {lockDetails.Workstation}\n"
                + $"Operador: {(string.IsNullOrWhiteSpace(lockDetails.OperatorName) ? "não identificado" : lockDetails.OperatorName)}\n"
                + $"Em utilização há: {duration}\n\n"
                + "Assumir esta conta invalida a operação anterior e obriga o outro posto a recarregá-la. "
                + "Deseja assumir a conta neste posto?";
            if (PosMessageBox.Show(this, message, "Assumir conta neste posto",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return null;
            return _service.TakeOverAccountOperationLock(account.Id, account.UpdatedAt, operationId,
                station, _user.Id, _user.DisplayName, "assunção administrativa: " + purpose);
        }
    }

    /// <summary>
    /// With no destination shift, or when PosService says no transfer is needed, the account is
    /// returned as is. Otherwise the operator confirms, and the transfer keeps the operation lock
    /// so payment continues under the same reservation.
    /// </summary>
    private PosGourmet.Core.Domain.Account? RecoverAccountForPayment(PosGourmet.Core.Domain.Account account, ErpShiftSummary? destination, Guid operationId)
    {
        if (destination is null || !PosService.RequiresShiftTransfer(account, destination.Id, destination.RegisterTypeId)) return account;
        // A ShiftId of zero or below is described as an account without an identified shift.
        var sourceShift = account.ShiftId > 0 ? $"turno nº {account.ShiftId}" : "conta sem turno identificado";
        var sourceZone = string.IsNullOrWhiteSpace(account.CashRegisterTypeName) ? "zona não identificada" : account.CashRegisterTypeName;
        var message = $"A conta #{account.Number:0000} pertence ao {sourceShift} ({sourceZone}).\n\n" +
            $"Para receber o pagamento, será transferida para o turno nº {destination.Id} ({destination.RegisterName}). " +
            "A origem ficará registada na auditoria. Deseja continuar?";
        if (PosMessageBox.Show(this, message, "Transferir conta para pagamento", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
        return TransferAccountToCurrentShift(account, destination, operationId, AccountShiftTransferReason.AutomaticPayment, keepOperationLock: true);
    }

    /// <summary>
    /// Re-reads the open shift and throws if it was closed or its id or register type no longer
    /// match the destination. It then sends a one-account transfer request guarded by UpdatedAt;
    /// Single throws unless exactly one account comes back.
    /// </summary>
    private PosGourmet.Core.Domain.Account TransferAccountToCurrentShift(
        PosGourmet.Core.Domain.Account account, ErpShiftSummary destination, Guid operationId,
        AccountShiftTransferReason reason, bool keepOperationLock)
    {
        var currentShift = _operationsManager?.ReadOpenShiftForSales(false);
        if (currentShift is null || currentShift.Id != destination.Id || currentShift.RegisterTypeId != destination.RegisterTypeId)
            throw new InvalidOperationException("O turno actual mudou ou foi fechado. Volte a abrir a conta.");
        return _service.TransferAccountsToShift(new AccountShiftTransferRequest
        {
            OperationId = operationId,
            Accounts = new List<AccountShiftTransferItem> { new AccountShiftTransferItem(account.Id, account.UpdatedAt) },
            DestinationShiftId = destination.Id,
            DestinationCashRegisterTypeId = destination.RegisterTypeId,
            DestinationCashRegisterTypeName = destination.RegisterName,
            Workstation = _operationsManager?.CurrentWorkstation ?? Environment.MachineName,
            OperatorId = _user.Id,
            OperatorName = _user.DisplayName,
            Reason = reason,
            KeepOperationLock = keepOperationLock
        }).Accounts.Single();
    }

    /// <summary>
    /// Every exception from the action becomes a warning box and is not rethrown, so the remaining
    /// steps of the action are skipped.
    /// </summary>
    private void Execute(Action action)
    {
        try { action(); }
        catch (Exception ex) { PosMessageBox.Show(this, ex.Message, "POS Gourmet", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// Pending lines are those neither removed nor sent. When there are some, the shift is ensured,
    /// stock validated and a command order printed if settings exist. SendOrder is always called
    /// and its count returned.
    /// </summary>
    private int SendPendingOrder(PosGourmet.Core.Domain.Account account)
    {
        var pending = account.Lines.Where(x => !x.IsRemoved && !x.IsSent).ToList();
        if (pending.Count > 0)
        {
            var shift = EnsureOpenShiftForSales();
            SetAccountAccessMetadata(account.Id, shift);
            RefreshAndValidateAccountStock(account);
        }
        if (_settingsManager is not null && pending.Count > 0)
            CommandOrderPrinter.Print(account, _service.GetTable(account.TableId), pending, _settingsManager.Read(), _user.DisplayName);
        return _service.SendOrder(account.Id);
    }

    /// <summary>
    /// Uses the given document type id, or the account's own when it is 0, falling back to the
    /// first sales document type. Live stock is fetched only when a stock reader exists and the
    /// document neither ignores stock nor has a zero stock movement.
    /// </summary>
    private void RefreshAndValidateAccountStock(PosGourmet.Core.Domain.Account account, int documentTypeId = 0)
    {
        var document = _service.SalesDocumentTypes.FirstOrDefault(d => d.Id == (documentTypeId == 0 ? account.SalesDocumentTypeId : documentTypeId))
            ?? _service.SalesDocumentTypes.FirstOrDefault();
        if (_onlineOrderStockReader is not null && document is not null && !document.CanIgnoreStock && document.StockMovementId != 0)
        {
            // Only demanded products that resolve to a stock product with ControlsStock are
            // queried; if none qualify, no live read is made.
            var ids = PosStockPolicy.Demand(account.Lines, _service.Products).Keys;
            var products = ids.Select(id => PosStockPolicy.FindStockProduct(_service.Products, id))
                .Where(p => p is not null && p.ControlsStock).Cast<Product>().ToList();
            if (products.Count > 0)
            {
                // The timestamp is taken before the remote read and passed to RefreshCurrentStock
                // with the results.
                var requestedAt = DateTime.UtcNow;
                // When called from the payment dialog's callback, the overlay covers that active
                // dialog instead of the main form.
                var owner = Form.ActiveForm ?? this;
                var stocks = PosWaitOverlay.RunStartup(owner.RectangleToScreen(owner.ClientRectangle), "A verificar existências antes de continuar…",
                    () => _onlineOrderStockReader.ReadCurrentStock(products));
                // Any queried product missing from the result aborts, so validation never runs
                // against partially refreshed stock.
                if (products.Any(p => !stocks.ContainsKey(p.Id)))
                    throw new InvalidOperationException("Não foi possível confirmar o stock de todos os artigos. Não foi emitido qualquer documento.");
                _service.RefreshCurrentStock(stocks, requestedAt);
            }
        }
        // If stock validation fails and a fiscal writer exists, an issue already committed in the
        // ERP for this account is adopted. Its id, number and hash are copied, the stock commit
        // time is set if unset, and the issue is registered. Without such an issue the original
        // exception is rethrown.
        try { _service.ValidateAccountStock(account.Id, documentTypeId); }
        catch (InvalidOperationException) when (document is not null && _fiscalDocumentWriter is not null)
        {
            var issue = _fiscalDocumentWriter.ReadCommittedIssue(account, document);
            if (issue is null) throw;
            account.ErpDocumentId = issue.DocumentId;
            account.SalesDocumentNumber = issue.DocumentNumber;
            account.FiscalHash = issue.FiscalHash;
            account.StockCommittedAtUtc ??= DateTime.UtcNow;
            _service.RegisterCommittedFiscalIssue(account.Id, issue.DocumentId, issue.DocumentNumber, issue.FiscalHash);
        }
    }

    /// <summary>
    /// Returns null when there is no operations manager, and throws when one exists but no shift is
    /// open. Otherwise it updates the visibility scope, zone name, active shift and header, and
    /// stamps the current account. The user level is clamped to 0–3, so level 5 becomes 3 and -1
    /// becomes 0.
    /// </summary>
    private ErpShiftSummary? EnsureOpenShiftForSales()
    {
        if (_operationsManager is null) return null;
        var current = _operationsManager.ReadOpenShiftForSales(false);
        if (current is null)
            throw new InvalidOperationException("Não é possível efectuar vendas sem um turno aberto. Abra um turno ou retome o último turno aberto na pesquisa de turnos.");
        _accountVisibilityScope = new AccountVisibilityScope(current.RegisterTypeId, Math.Clamp(_user.Level, 0, 3));
        _currentZoneName = current.RegisterName;
        _activeShift = current;
        RefreshOperationalHeader();
        if (_accountId.HasValue) SetAccountAccessMetadata(_accountId.Value, current);
        return current;
    }

    /// <summary>
    /// A null shift skips stamping, which happens whenever EnsureOpenShiftForSales returned null.
    /// </summary>
    private void SetAccountAccessMetadata(Guid accountId, ErpShiftSummary? shift)
    {
        if (shift is null) return;
        _service.SetAccountAccessMetadata(accountId, shift.Id, shift.RegisterTypeId, shift.RegisterName, _user.Id, _user.DisplayName, _user.Level);
    }
}
