/*
 * Defines the JSON-bound shapes of online order slots, online orders and their lines, plus a
 * converter that reads the order channel leniently. The converter accepts a case-insensitive name
 * or a defined integer, turns unknown names and null into Unknown, and writes the value back as
 * its name string. Slots and orders both route CompanyId through OnlineCompanyIdJsonConverter and
 * Channel through the channel converter, so name and number payloads read into the same values. An
 * order carries its lines and computes a pending total from them on each read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvitor.PosGourmet.Core.Domain;

public sealed class OnlineOrderChannelJsonConverter : JsonConverter<OnlineOrderChannel>
{
    public override OnlineOrderChannel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            return Enum.TryParse(reader.GetString(), true, out OnlineOrderChannel text) ? text : OnlineOrderChannel.Unknown;
        // A number must fit in Int32 and be a defined member; values such as 99 or 1.5 skip this
        // branch and, not being null, reach the exception.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var numeric) && Enum.IsDefined(typeof(OnlineOrderChannel), numeric))
            return (OnlineOrderChannel)numeric;
        if (reader.TokenType == JsonTokenType.Null) return OnlineOrderChannel.Unknown;
        // Any other token, such as an object, array or boolean, ends here.
        throw new JsonException("O canal do pedido online não é válido.");
    }

    /// <summary>
    /// Writes the ToString text as a JSON string, so a channel read from a number is written back
    /// as its name.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, OnlineOrderChannel value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

public sealed class OnlineOrderSlot
{
    /// <summary>
    /// Id and Token each start as a new 32-character hex GUID (format "N", no hyphens); values in
    /// incoming JSON replace them.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Token { get; set; } = Guid.NewGuid().ToString("N");
    public int ShiftId { get; set; }
    [JsonConverter(typeof(OnlineCompanyIdJsonConverter))]
    public string CompanyId { get; set; } = string.Empty;
    public string CompanyUid { get; set; } = string.Empty;
    [JsonConverter(typeof(OnlineOrderChannelJsonConverter))]
    public OnlineOrderChannel Channel { get; set; }
    public string Workstation { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public int OperatorLevel { get; set; }
    public OnlineSlotStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string PublicUrl { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
}


public sealed class OnlineOrder
{
    public string Id { get; set; } = string.Empty;
    public string SlotId { get; set; } = string.Empty;
    public int ShiftId { get; set; }
    [JsonConverter(typeof(OnlineCompanyIdJsonConverter))]
    public string CompanyId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    [JsonConverter(typeof(OnlineOrderChannelJsonConverter))]
    public OnlineOrderChannel Channel { get; set; }
    public int RoomId { get; set; }
    public int TableId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public int OperatorLevel { get; set; }
    public OnlineOrderStatus Status { get; set; }
    public int Version { get; set; } = 1;
    public List<OnlineOrderLine> Lines { get; set; } = new();
    /// <summary>
    /// Only lines with Pending status count, each as Quantity × UnitPrice: a pending 2 × 3.50 plus
    /// a non-pending 1 × 5 gives 7.00. With no setter, it is recomputed on every read and any
    /// incoming value is ignored.
    /// </summary>
    public decimal PendingTotal => Lines.Where(line => line.Status == OnlineOrderStatus.Pending).Sum(line => line.Quantity * line.UnitPrice);
}

public sealed class OnlineOrderLine
{
    public string Id { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public string Unit { get; set; } = "UN";
    public string Notes { get; set; } = string.Empty;
    public List<int> ModifierIds { get; set; } = new();
    public OnlineOrderStatus Status { get; set; }
}
