using System.Text.Json;
using System.Text.Json.Serialization;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.Network;

/// <summary>
/// The one set of JSON options both sides use for the login, ping and rpc bodies.
/// </summary>
public static class RpcJson
{
    /// <summary>
    /// IgnoreCycles: EF fills inverse navigations (Comanda.Items ↔ item, User.UserRoles ↔
    /// assignment). IncludeFields: the ValueTuple item lists of IPurchaseService would otherwise
    /// travel as <c>{}</c>. The OpResult converter keeps the runtime type of <c>Data</c>.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        IncludeFields = true,
        Converters = { new OpResultConverter() }
    };
}

/// <summary>
/// Writes <see cref="OpResult.Data"/> with a type tag and restores it, so terminal code doing
/// <c>result.Data is Sale</c> works as with a local call. Only the types the services put in
/// Data are tagged; any other value arrives as a JsonElement.
/// </summary>
internal sealed class OpResultConverter : JsonConverter<OpResult>
{
    private static readonly Dictionary<string, Type> DataTypes = new Type[]
    {
        typeof(Sale), typeof(SaleRefundResult), typeof(Comanda), typeof(CashRegister), typeof(CashMovement),
        typeof(PurchaseOrder), typeof(GoodsReceipt), typeof(PaymentMethodOption), typeof(Payable),
        typeof(Receivable), typeof(CustomerReceiptResult)
    }.ToDictionary(t => t.Name, StringComparer.Ordinal);

    public override OpResult? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var success = root.TryGetProperty(nameof(OpResult.Success), out var s) && s.ValueKind == JsonValueKind.True;
        var message = root.TryGetProperty(nameof(OpResult.Message), out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() ?? string.Empty
            : string.Empty;

        object? data = null;
        if (root.TryGetProperty(nameof(OpResult.Data), out var d) && d.ValueKind != JsonValueKind.Null)
        {
            data = root.TryGetProperty("DataType", out var tag) && tag.ValueKind == JsonValueKind.String
                && DataTypes.TryGetValue(tag.GetString()!, out var type)
                    ? d.Deserialize(type, options)
                    : d.Clone();
        }

        return new OpResult { Success = success, Message = message, Data = data };
    }

    public override void Write(Utf8JsonWriter writer, OpResult value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteBoolean(nameof(OpResult.Success), value.Success);
        writer.WriteString(nameof(OpResult.Message), value.Message);
        if (value.Data is { } data)
        {
            var type = data.GetType();
            if (DataTypes.TryGetValue(type.Name, out var known) && known == type)
            {
                writer.WriteString("DataType", type.Name);
            }

            writer.WritePropertyName(nameof(OpResult.Data));
            JsonSerializer.Serialize(writer, data, type, options);
        }

        writer.WriteEndObject();
    }
}
