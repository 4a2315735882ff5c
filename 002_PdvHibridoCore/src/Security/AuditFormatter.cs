using System.Globalization;
using System.Text.Json;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Security;

/// <summary>
/// Turns a raw audit record into words the owner can understand at a glance. Pure presentation:
/// it never changes what was stored, it only explains it.
/// </summary>
public static class AuditFormatter
{
    /// <summary>
    /// Every number and date is formatted for pt-BR, so money reads "1.234,50" and dates
    /// "dd/MM/yyyy", whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    private const string Hidden = "(oculto)";

    /// <summary>Every stored table, with the label the owner sees instead of the technical name.</summary>
    public static readonly IReadOnlyDictionary<string, string> Tables =
        new Dictionary<string, string>
        {
            ["receivables"] = "Contas a receber",
            ["payables"] = "Contas a pagar",
            ["financial_settlements"] = "Baixas financeiras",
            ["sales"] = "Vendas",
            ["sale_items"] = "Itens de venda",
            ["payments"] = "Pagamentos de venda",
            ["cash_registers"] = "Caixas",
            ["cash_movements"] = "Movimentos de caixa",
            ["comandas"] = "Comandas",
            ["comanda_items"] = "Itens de comanda",
            ["products"] = "Produtos",
            ["categories"] = "Categorias",
            ["stock_movements"] = "Movimentos de estoque",
            ["stock_reasons"] = "Motivos de estoque",
            ["customers"] = "Clientes",
            ["suppliers"] = "Fornecedores",
            ["purchase_orders"] = "Pedidos de compra",
            ["purchase_order_items"] = "Itens de pedido de compra",
            ["goods_receipts"] = "Entradas de mercadoria",
            ["goods_receipt_items"] = "Itens de entrada",
            ["payment_methods"] = "Formas de pagamento",
            ["terminal_transactions"] = "Transações de maquininha",
            ["promotions"] = "Promoções",
            ["promotion_products"] = "Produtos em promoção",
            ["price_tables"] = "Tabelas de preço",
            ["price_table_items"] = "Itens de tabela de preço",
            ["recipes"] = "Receitas",
            ["recipe_items"] = "Itens de receita",
            ["production_batches"] = "Produção",
            ["tax_profiles"] = "Perfis fiscais",
            ["users"] = "Usuários",
            ["roles"] = "Papéis",
            ["user_roles"] = "Papéis de usuário",
            ["permissions"] = "Permissões",
            ["role_permissions"] = "Permissões de papel",
            ["companies"] = "Empresa",
            ["system_parameters"] = "Parâmetros do sistema",
            ["app_meta"] = "Configurações",
            ["license_cache"] = "Licença",
        };

    /// <summary>Every stored column, with the label the owner sees instead of the database name.</summary>
    private static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Id"] = "Id",
        ["Number"] = "Número",
        ["SaleNumber"] = "Nº venda",
        ["Status"] = "Situação",
        ["Description"] = "Descrição",
        ["ShortDescription"] = "Descrição curta",
        ["Notes"] = "Observações",
        ["Name"] = "Nome",
        ["Nome"] = "Nome",
        ["Email"] = "E-mail",
        ["OpenAmount"] = "Saldo em aberto",
        ["OriginalAmount"] = "Valor original",
        ["Amount"] = "Valor",
        ["TotalAmount"] = "Total",
        ["Total"] = "Total",
        ["Subtotal"] = "Subtotal",
        ["SubtotalAmount"] = "Subtotal",
        ["DiscountAmount"] = "Desconto",
        ["Discount"] = "Desconto",
        ["PaymentTotal"] = "Total pago",
        ["ChangeAmount"] = "Troco",
        ["FeeAmount"] = "Taxa (R$)",
        ["FeePercent"] = "Taxa (%)",
        ["DueDate"] = "Vencimento",
        ["IssueDate"] = "Emissão",
        ["SoldAt"] = "Data da venda",
        ["SettledAt"] = "Data da baixa",
        ["OpenedAt"] = "Abertura",
        ["ClosedAt"] = "Fechamento",
        ["OpeningAmount"] = "Valor de abertura",
        ["ClosingAmountReported"] = "Valor informado no fechamento",
        ["ClosingAmountSystem"] = "Valor esperado no fechamento",
        ["Difference"] = "Diferença",
        ["DeletedAt"] = "Excluído em",
        ["Method"] = "Forma de pagamento",
        ["MethodName"] = "Forma de pagamento",
        ["ExpectedMethod"] = "Forma prevista",
        ["Type"] = "Tipo",
        ["Quantity"] = "Quantidade",
        ["UnitPrice"] = "Preço unitário",
        ["UnitCost"] = "Custo unitário",
        ["CostPrice"] = "Preço de custo",
        ["SalePrice"] = "Preço de venda",
        ["StockQuantity"] = "Estoque",
        ["MinimumStock"] = "Estoque mínimo",
        ["Active"] = "Ativo",
        ["InternalCode"] = "Código",
        ["Barcode"] = "Código de barras",
        ["CategoryId"] = "Categoria (id)",
        ["CustomerId"] = "Cliente (id)",
        ["SupplierId"] = "Fornecedor (id)",
        ["ProductId"] = "Produto (id)",
        ["SaleId"] = "Venda (id)",
        ["UserId"] = "Usuário (id)",
        ["SellerUserId"] = "Operador (id)",
        ["CashRegisterId"] = "Caixa (id)",
        ["ReceivableId"] = "Conta a receber (id)",
        ["PayableId"] = "Conta a pagar (id)",
        ["Role"] = "Papel",
        ["Key"] = "Chave",
        ["Value"] = "Valor",
        ["Reason"] = "Motivo",
    };

    /// <summary>Housekeeping columns. They change on every write and mean nothing to the owner.</summary>
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        "UpdatedAt", "CreatedAt",
    };

    /// <summary>
    /// Matched as case-insensitive substrings of the column name, so "UserPasswordHash" or
    /// "ApiKeyValue" are hidden too. Adding a hint can hide more columns than intended.
    /// </summary>
    private static readonly string[] SensitiveHints =
    [
        "password", "senha", "token", "secret", "segredo", "apikey", "api_key",
        "privatekey", "certificate", "credential",
    ];

    /// <summary>Columns shown first and emphasised when a change needs to be summarised in one line.</summary>
    private static readonly string[] PriorityFields =
    [
        "Situação", "Número", "Nº venda", "Nome", "Descrição", "Código",
        "Saldo em aberto", "Valor original", "Valor", "Total", "Excluído em",
    ];

    /// <summary>Human label for an audited table, e.g. <c>cash_registers</c> → "Caixas".</summary>
    public static string TableLabel(string table)
        => Tables.TryGetValue(table, out var label) ? label : table.Replace('_', ' ');

    /// <summary>Human label for an audited action.</summary>
    public static string ActionLabel(string action) => action switch
    {
        "Insert" => "Inclusão",
        "Update" => "Alteração",
        "Delete" => "Exclusão",
        "SoftDelete" => "Exclusão (lógica)",
        "PasswordReset" => "Redefinição de senha",
        _ => action,
    };

    /// <summary>Human label for a stored column, or the column itself when nobody wrote one.</summary>
    public static string FieldLabel(string field)
        => Fields.TryGetValue(field, out var label) ? label : field;

    /// <summary>
    /// The individual changes inside one record, in the order the owner reads them. Identical values
    /// are skipped so the list only shows what actually moved.
    /// </summary>
    public static IReadOnlyList<AuditChange> Changes(AuditLog log)
    {
        // A null or unparsable snapshot becomes an empty dictionary, so an insert has no old keys
        // and a delete has no new keys.
        var old = Parse(log.OldValuesJson);
        var @new = Parse(log.NewValuesJson);
        // On configuration rows the "Value" column is hidden unless the key is known to be safe.
        // The key is read from the new snapshot first, then the old one. A missing key counts as
        // not safe.
        var plainSetting = log.TableName == "app_meta"
                           && !IsSafeSetting(Text(@new, "Key") ?? Text(old, "Key"));

        // A column present in either snapshot is listed once, with case ignored, so a field that
        // was added or dropped still shows up.
        var fields = old.Keys.Union(@new.Keys, StringComparer.OrdinalIgnoreCase).ToList();
        var changes = new List<AuditChange>();
        foreach (var field in fields)
        {
            // Id is left out because Record already identifies the row.
            if (Noise.Contains(field) || field.Equals("Id", StringComparison.OrdinalIgnoreCase))
                continue;

            // A field missing from one side keeps a default JsonElement, whose ValueKind is
            // Undefined. Value turns that into null.
            old.TryGetValue(field, out var oldValue);
            @new.TryGetValue(field, out var newValue);

            // These check whether the JSON string exists, not whether it parsed. Malformed JSON
            // therefore still counts as an update with empty values.
            var hadOld = log.OldValuesJson is not null;
            var hadNew = log.NewValuesJson is not null;
            // Both snapshots exist here, so equal values are an unchanged column and produce no
            // line.
            if (hadOld && hadNew && JsonEquals(oldValue, newValue))
                continue;

            // An empty extra column on an insert or a delete is not worth a line of its own.
            if ((!hadOld || !hadNew)
                && (((hadNew ? newValue : oldValue).ValueKind) == JsonValueKind.Null
                    || (hadNew ? newValue : oldValue).ValueKind == JsonValueKind.Undefined))
                continue;

            // The whole licence table is masked, whatever its column names are.
            var hidden = IsSensitiveName(field) || log.TableName == "license_cache"
                         || (plainSetting && field.Equals("Value", StringComparison.OrdinalIgnoreCase));

            // A side with no snapshot gets null rather than "(oculto)". This keeps an insert from
            // showing a hidden "before" value.
            changes.Add(new AuditChange(
                FieldLabel(field),
                hadOld ? (hidden ? Hidden : Value(log.TableName, field, oldValue)) : null,
                hadNew ? (hidden ? Hidden : Value(log.TableName, field, newValue)) : null));
        }

        // Stable ordering keeps the original order among fields of equal priority.
        return changes.OrderBy(c => Priority(c.Field)).ToList();
    }

    /// <summary>
    /// One short line describing the record, e.g. "Nº venda: 42 → 43; Situação: Aberta → Cancelada".
    /// Used in the audit grid so the owner can see the meaning without opening the drill-in.
    /// </summary>
    public static string Summary(AuditLog log, int maxChanges = 4)
    {
        // A password reset is described by a fixed sentence and never shows the changed columns.
        if (log.Action == "PasswordReset")
            return "Senha redefinida com código de liberação do suporte";

        // Changes has already sorted the list, so the extra OrderBy only repeats that order.
        var changes = Changes(log);
        if (changes.Count == 0)
            return log.Action == "Update" ? "Sem alteração de dados relevantes" : string.Empty;

        // Summary relies on the label text, so renaming an entry in Fields affects its position
        // here.
        IEnumerable<AuditChange> ordered = changes.OrderBy(c => Priority(c.Field));
        if (log.Action is "Insert" or "Delete")
        {
            // A record that was created or removed has no "before and after", so show what identifies it.
            var created = ordered.Where(c => c.Field is
                "Número" or "Código" or "Nº venda" or "Situação" or "Descrição" or "Nome"
                or "Total" or "Valor" or "Valor original");
            // If no identifying column exists, the summary falls back to every change so the line
            // is not empty.
            ordered = created.Any() ? created : changes.OrderBy(c => Priority(c.Field));
        }

        // An insert has only new values and a delete has only old values. SoftDelete is an update
        // of a column, so it shows before and after.
        var shown = ordered.Take(maxChanges).Select(c => log.Action switch
        {
            "Update" or "SoftDelete" => $"{c.Field}: {Short(c.OldValue)} → {Short(c.NewValue)}",
            "Insert" => $"{c.Field}: {Short(c.NewValue)}",
            _ => $"{c.Field}: {Short(c.OldValue)}",
        }).ToList();
        // More counts the changes left out. For example, 7 changes with maxChanges 4 gives "
        // (+3)".
        var more = ordered.Count() - shown.Count;
        return string.Join("; ", shown) + (more > 0 ? $" (+{more})" : string.Empty);
    }

    /// <summary>
    /// What the record is about — its number, its name, its key — read from whichever snapshot still
    /// holds one, so a sale sorts by its number and a customer by its name.
    /// </summary>
    public static string Record(AuditLog log)
    {
        // The new snapshot is preferred, so a renamed record shows its current name. A delete
        // falls back to the old snapshot.
        var values = Parse(log.NewValuesJson ?? log.OldValuesJson);
        foreach (var key in new[] { "Number", "SaleNumber", "Nome", "Name", "Description", "Key" })
        {
            // Only string values are used. A numeric Number column is skipped and the id fallback
            // is used instead.
            var text = Text(values, key);
            if (!string.IsNullOrWhiteSpace(text))
                return text.Length > 60 ? text[..57] + "..." : text;
        }

        // 60 is the length cap: 57 characters plus "..." makes 60 characters.
        return string.IsNullOrEmpty(log.EntityId) ? "—" : IsTemporaryId(log.EntityId) ? "Novo registro" : "#" + log.EntityId;
    }

    /// <summary>
    /// A negative Id is the offline sync's marker for a record created on this network before the
    /// server ever saw it. Not something to show an owner as an id.
    /// </summary>
    public static bool IsTemporaryId(string entityId) => entityId?.StartsWith('-') ?? false;

    /// <summary>
    /// Listed fields sort by their position (0 to 10), unlisted fields by 100, and notes come last
    /// at 1000.
    /// </summary>
    private static int Priority(string field)
    {
        var index = Array.IndexOf(PriorityFields, field);
        return index < 0 ? (field == "Observações" ? 1000 : 100) : index;
    }

    /// <summary>
    /// Line breaks are flattened so each change stays on one grid line.
    /// </summary>
    private static string Short(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "(vazio)";
        var text = value.Replace("\r", " ").Replace("\n", " · ");
        // Long values keep their tail: "…" plus the last 67 characters makes 68 in total.
        return text.Length <= 70 ? text : "…" + text[^67..];
    }

    /// <summary>
    /// Integers that map to a known status or type are shown as labels. Any other number is shown
    /// as money with two decimals, or with up to three decimals otherwise.
    /// </summary>
    private static string? Value(string table, string field, JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        JsonValueKind.True => "Sim",
        JsonValueKind.False => "Não",
        JsonValueKind.Number => value.TryGetInt32(out var code) && EnumText(table, field, code) is { } named
            ? named
            : IsMoneyField(field)
                ? value.GetDecimal().ToString("N2", Culture)
                : value.GetDecimal().ToString("0.###", Culture),
        JsonValueKind.String => value.GetString() is { Length: >= 19 } text && text[4] == '-' && text[10] == 'T'
                                && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var when)
                ? when.LocalDateTime.TimeOfDay == TimeSpan.Zero
                    ? when.LocalDateTime.ToString("dd/MM/yyyy", Culture)
                    : when.LocalDateTime.ToString("dd/MM/yyyy HH:mm", Culture)
                : value.GetString(),
        _ => value.GetRawText(),
    };

    /// <summary>
    /// The label behind a status, payment method or type, read the way the sales history shows it —
    /// "Aberta", "À vista (cartão de débito)", "Pagamento" — rather than the number stored on the table.
    /// </summary>
    private static string? EnumText(string table, string field, int code)
    {
        // The same status number means different things per table, so unknown tables or codes get
        // null and fall back to the plain number.
        if (field.Equals("Status", StringComparison.OrdinalIgnoreCase))
            return table switch
            {
                "receivables" or "payables" when Enum.IsDefined(typeof(FinancialAccountStatus), code)
                    => EnumLabels.FinancialStatus((FinancialAccountStatus)code),
                "purchase_orders" when Enum.IsDefined(typeof(PurchaseOrderStatus), code)
                    => EnumLabels.PurchaseStatus((PurchaseOrderStatus)code),
                "cash_registers" when Enum.IsDefined(typeof(CashRegisterStatus), code)
                    => EnumLabels.CashStatus((CashRegisterStatus)code),
                "sales" => code switch { 0 => "Aberta", 1 => "Finalizada", 2 => "Cancelada", _ => null },
                _ => null,
            };

        // "Kind" counts as a payment method only on the payment_methods table.
        if ((field.Equals("Method", StringComparison.OrdinalIgnoreCase)
                || field.Equals("ExpectedMethod", StringComparison.OrdinalIgnoreCase)
                || (field.Equals("Kind", StringComparison.OrdinalIgnoreCase) && table == "payment_methods"))
            && Enum.IsDefined(typeof(PaymentMethod), code))
            return EnumLabels.Payment((PaymentMethod)code);

        // Type labels depend on the table. For financial_settlements, 0 is a payment and 1 a
        // receipt.
        if (field.Equals("Type", StringComparison.OrdinalIgnoreCase))
            return table switch
            {
                "cash_movements" when Enum.IsDefined(typeof(CashMovementType), code)
                    => EnumLabels.CashMovement((CashMovementType)code),
                "financial_settlements" => code switch { 0 => "Pagamento", 1 => "Recebimento", _ => null },
                _ => null,
            };

        // The role is shown by its enum name, not a translated label.
        if (field.Equals("Role", StringComparison.OrdinalIgnoreCase) && Enum.IsDefined(typeof(UserRole), code))
            return ((UserRole)code).ToString();

        return null;
    }

    /// <summary>
    /// Columns named Amount, Price or Cost are matched by suffix. Other money columns must be
    /// listed by name.
    /// </summary>
    private static bool IsMoneyField(string field)
        => field.EndsWith("Amount", StringComparison.OrdinalIgnoreCase)
           || field.EndsWith("Price", StringComparison.OrdinalIgnoreCase)
           || field.EndsWith("Cost", StringComparison.OrdinalIgnoreCase)
           || field == "Total" || field == "Subtotal" || field == "Discount"
           || field == "Difference" || field == "ClosingAmountReported" || field == "ClosingAmountSystem";

    /// <summary>
    /// Configuration rows are mostly operational (schema markers, printing options), but a few keys
    /// are credentials. Everything that is not explicitly known to be safe stays hidden.
    /// </summary>
    private static bool IsSafeSetting(string? key)
        => key is not null && (key.StartsWith("printing.", StringComparison.OrdinalIgnoreCase)
                               || key == "schema_version" || key == "installed_at");

    /// <summary>
    /// A null name is never treated as sensitive.
    /// </summary>
    private static bool IsSensitiveName(string? name)
        => name is not null && SensitiveHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Numbers compare by value, so 10 and 10.0 count as equal. Everything else compares its raw
    /// JSON text.
    /// </summary>
    private static bool JsonEquals(JsonElement a, JsonElement b)
    {
        // GetDecimal throws on numbers outside the decimal range.
        if (a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)
            return a.GetDecimal() == b.GetDecimal();
        return a.ValueKind == b.ValueKind && a.GetRawText() == b.GetRawText();
    }

    private static string? Text(Dictionary<string, JsonElement> values, string field)
        => values.TryGetValue(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static Dictionary<string, JsonElement> Parse(string? json)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            // Values are cloned because the document is disposed when this method returns.
            using var doc = JsonDocument.Parse(json);
            // A non-object root, such as an array, gives no fields.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            // Malformed JSON gives no fields instead of stopping the audit grid.
            return result;
        }
    }
}
