/*
 * Enums of the POS domain and the stock reader interface used for online orders. Several enums
 * declare aliases that share a value with another member. Either name then compares equal and maps
 * to the same integer, and Enum.ToString of such a value may return any of the names that carry
 * it.
 */
namespace Zenvitor.PosGourmet.Core.Domain;

public enum KdsStatus
{
    Pending = 0,
    Pendente = Pending,
    Preparing = 1,
    Preparacao = Preparing,
    Ready = 2,
    Pronto = Ready,
    Delivered = 3,
    Entregue = Delivered,
    Completed = 4,
    Concluido = Completed,
    Cancelled = 5,
    Cancelado = Cancelled
}

public enum TerminalPaymentStatus
{
    NotApplicable = 0,
    NotRequired = NotApplicable,
    Pending = 1,
    Processing = 2,
    Approved = 3,
    Declined = 4,
    Failed = 5,
    Error = 6,
    Cancelled = 7,
    Canceled = Cancelled
}

public enum OnlineOrderStockReadStatus
{
    NotControlled = 0,
    NaoControlado = NotControlled,
    Controlled = 1,
    Available = Controlled,
    Unavailable = 2,
    Indisponivel = Unavailable
}

public enum OnlineOrderChannel
{
    Unknown = 0,
    /// <summary>
    /// QrCode and Online share 1, and Waiter, WaiterApp, MobilePos and Mobile share 2, so code
    /// comparing channels cannot tell these names apart.
    /// </summary>
    QrCode = 1,
    Online = QrCode,
    Waiter = 2,
    WaiterApp = Waiter,
    MobilePos = Waiter,
    Mobile = Waiter,
    Backoffice = 3,
    MinimalPos = Backoffice,
    Mini = Backoffice
}

public enum OnlineOrderStatus
{
    Pending = 0,
    PendingRestaurant = Pending,
    Accepted = 1,
    Rejected = 2
}

public enum OnlineSlotStatus
{
    Active = 0,
    Closed = 1,
    Pending = 2
}

public enum AccountShiftTransferReason
{
    OtherShift = 0,
    AutomaticPayment = 1
}

public enum ParticipationProviderType
{
    Entity = 0,
    Insurer = 1
}

public enum ProductMenuKind
{
    Station = 0,
    Online = 1
}

public interface IOnlineOrderStockReader
{
    int WarehouseId { get; }

    IReadOnlyDictionary<int, decimal> ReadCurrentStock(IReadOnlyCollection<Product> products);
}
