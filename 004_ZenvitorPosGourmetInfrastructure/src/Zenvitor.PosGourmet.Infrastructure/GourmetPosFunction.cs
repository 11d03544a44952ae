/*
 * Names the POS functions controlled by ERP document permissions. Several members are aliases
 * holding the same value as the member just before them, so SendByWhatsApp ==
 * SendDocumentByWhatsApp, and a switch cannot treat the two as separate cases.
 */
namespace Zenvitor.PosGourmet.Infrastructure;

/// <summary>Funções do POS controladas pelas permissões documentais do ERP.</summary>
public enum GourmetPosFunction
{
    ViewDocument,
    CreateSalesDocument,
    PrintDocument,
    ReprintDocument,
    SendDocumentByWhatsApp,
    SendByWhatsApp = SendDocumentByWhatsApp,
    ChangeDocumentCustomer,
    ChangeCustomer = ChangeDocumentCustomer,
    CancelDocument,
    ManageDeliveries,
    DeliverOrder = ManageDeliveries,
    ManageOnlineOrders,
    AcceptOnlineOrder = ManageOnlineOrders,
    ChangeLineQuantity,
    RemoveLine,
    SplitAccount,
    MergeAccounts,
    TransferItems,
    ChangeTable,
    CreateCreditNote,
    ReturnDocument = CreateCreditNote,
    IssueCurrentAccountReceipt,
    IssueReceipt = IssueCurrentAccountReceipt
}
