namespace Zenvitor.PosGourmet.WinForms;

/// <summary>The operator's answer when the ERP holds open accounts on the table.</summary>
internal enum ErpTableConflictAction
{
    Cancel,
    Interchange,
    Notify,
    Ignore
}
