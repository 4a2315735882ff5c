/*
 * Builds the JSON request for an NFC-e consumer invoice from a sale and the issuing company. Build
 * collects every validation problem into one shared list while it spreads the sale discount over
 * the items, builds each item with its ICMS, PIS and COFINS fields, and builds the payment list.
 * The helpers add to that list instead of throwing, so a single call reports all problems. When
 * any problem exists, Build returns only the distinct error messages and no body. Digits, Gtin,
 * PaymentCode and ValidateCompany can also be called on their own.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Fiscal;

/// <summary>
/// Monta o payload da NFC-e a partir da venda. Valores em reais (decimal).
/// </summary>
public static class NfcePayloadBuilder
{
    /// <summary>
    /// In homologation, this text replaces the description of item 1 only; see BuildItem.
    /// </summary>
    public const string HomologationItemText = "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

    /// <summary>
    /// In homologation, this text is sent as the recipient name; see AddRecipient.
    /// </summary>
    public const string HomologationRecipientText = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";

    /// <summary>
    /// Item descriptions longer than this are cut to their first 120 characters.
    /// </summary>
    private const int MaxDescription = 120;

    /// <summary>
    /// now is supplied by the caller and written with its own UTC offset as data_emissao, so the
    /// caller decides the emission time.
    /// </summary>
    public static NfcePayload Build(
        Sale sale,
        Company company,
        FiscalEnvironment environment,
        DateTimeOffset now)
    {
        var errors = new List<string>();

        errors.AddRange(ValidateCompany(company));

        if (sale.Status == SaleStatus.Cancelled)
        {
            errors.Add("Venda cancelada nao gera NFC-e.");
        }

        // Ordering by Id keeps item numbers and the discount allocation the same on every call for
        // the same sale.
        var items = sale.Items.OrderBy(i => i.Id).ToList();
        if (items.Count == 0)
        {
            errors.Add("Venda sem itens.");
        }

        // Every regime other than RegimeNormal is treated as Simples: ICMS uses a CSOSN, and an
        // empty PIS or COFINS CST defaults to 49.
        var simples = company.TaxRegime != TaxRegime.RegimeNormal;

        // Rateio do desconto: a API recalcula o total do item como (valor_bruto - valor_desconto).
        var allocation = DistributeDiscounts(items, sale.DiscountAmount);

        var itemsNode = new JsonArray();
        decimal itemsTotal = 0m;

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // allocation has the same order as items, so index i gives this item's gross value and
            // discount.
            var (gross, discount) = allocation[i];
            // Accumulates each item's net as the API will recompute it (gross minus discount), so
            // it can be checked against the sale total.
            itemsTotal += gross - discount;

            // BuildItem returns null only when the product is missing; an error has then been
            // recorded, so no body is built.
            var node = BuildItem(item, i + 1, gross, discount, simples, environment, errors);
            if (node != null)
            {
                itemsNode.Add(node);
            }
        }

        // Compared at two decimals. For example, items netting 99.99 against a sale total of
        // 100.00 are reported, which also catches a discount that could not be fully allocated.
        if (items.Count > 0 && Decimal.Round(itemsTotal, 2) != Decimal.Round(sale.TotalAmount, 2))
        {
            errors.Add($"Total dos itens ({Money(itemsTotal)}) diferente do total da venda ({Money(sale.TotalAmount)}).");
        }

        // Runs even when earlier errors exist, so payment problems are reported in the same pass.
        var payments = BuildPayments(sale, errors);

        if (errors.Count > 0)
        {
            // Distinct removes repeated messages, such as the same invalid NCM on two lines of the
            // same product.
            return new NfcePayload { Errors = errors.Distinct().ToList() };
        }

        // The issuer CNPJ is sent as digits only; ValidateCompany has already required exactly 14
        // of them.
        var body = new JsonObject
        {
            ["cnpj_emitente"] = Digits(company.Document),
            ["data_emissao"] = now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
            ["natureza_operacao"] = "VENDA AO CONSUMIDOR",
            ["presenca_comprador"] = "1",
            ["modalidade_frete"] = "9",
            ["local_destino"] = "1", // operação interna
            ["consumidor_final"] = "1",
            ["informacoes_adicionais_contribuinte"] = "Venda " + sale.SaleNumber,
            ["items"] = itemsNode,
            ["formas_pagamento"] = payments
        };

        // Change is sent only when it is positive; BuildPayments subtracts the same amount from
        // the payments.
        if (sale.ChangeAmount > 0)
        {
            body["valor_troco"] = sale.ChangeAmount;
        }

        // Adds nothing unless the customer has a usable CPF or CNPJ.
        AddRecipient(body, sale.Customer, environment);

        return new NfcePayload { Body = body };
    }

    /// <summary>
    /// Returns an empty list when the document has exactly 14 digits and the state registration
    /// contains at least one digit. Punctuation in either field is ignored.
    /// </summary>
    public static IReadOnlyList<string> ValidateCompany(Company company)
    {
        var errors = new List<string>();

        if (Digits(company.Document).Length != 14)
        {
            errors.Add("Empresa: informe o CNPJ (14 digitos) em Configuracoes > Empresa.");
        }

        // Digits never returns whitespace, so this fails only when the registration contains no
        // digit at all, such as a text-only value.
        if (string.IsNullOrWhiteSpace(Digits(company.StateRegistration)))
        {
            errors.Add("Empresa: informe a Inscricao Estadual em Configuracoes > Empresa.");
        }

        return errors;
    }

    /// <summary>
    /// Distribui o desconto da venda nos itens, proporcional ao valor de cada um, sem exceder o bruto
    /// do item (a API recalcula o total) e com restos resolvidos por maior valor.
    /// </summary>
    internal static List<(decimal Gross, decimal Discount)> DistributeDiscounts(IReadOnlyList<SaleItem> items, decimal saleDiscount)
    {
        // Gross is quantity times unit price rounded to cents, raised to the net total when the
        // net is larger. This keeps the item's own discount (g - net) from ever being negative.
        var gross = new List<(decimal Gross, decimal Discount)>(items.Count);
        foreach (var item in items)
        {
            var g = Decimal.Round(item.Quantity * item.UnitPrice, 2);
            var net = Decimal.Round(item.TotalAmount, 2);
            if (net > g)
            {
                g = net;
            }

            gross.Add((g, g - net));
        }

        // A negative sale discount counts as zero.
        var discount = Decimal.Round(Math.Max(0m, saleDiscount), 2);
        var total = items.Sum(i => Decimal.Round(i.TotalAmount, 2));
        // With no sale discount, or a non-positive sum of item totals (which would make the share
        // a division by zero), each item keeps only its own discount.
        if (discount <= 0 || total <= 0)
        {
            return gross;
        }

        var alloc = new decimal[items.Count];
        decimal allocated = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // Proportional share rounded to cents. For example, a discount of 0.10 over three
            // items of 1.00 gives 0.0333 each, rounded to 0.03, leaving 0.01 unallocated.
            alloc[i] = Decimal.Round(discount * Decimal.Round(items[i].TotalAmount, 2) / total, 2, MidpointRounding.AwayFromZero);
            allocated += alloc[i];
        }

        var remainder = discount - allocated;
        // The rounding remainder goes to the largest items first. A positive remainder is limited
        // by the room left before the item's discount reaches its gross; a negative one is limited
        // by what the item was allocated. In the example, the first item takes the extra 0.01 and
        // ends with 0.04. Any remainder that no item can absorb stays unallocated and shows up as
        // the total mismatch in Build.
        foreach (var idx in Enumerable.Range(0, items.Count).OrderByDescending(i => items[i].TotalAmount))
        {
            if (remainder == 0)
            {
                break;
            }

            var room = gross[idx].Gross - gross[idx].Discount - alloc[idx];
            var step = remainder > 0 ? Math.Min(remainder, room) : Math.Max(remainder, -alloc[idx]);
            alloc[idx] += step;
            remainder -= step;
        }

        for (var i = 0; i < items.Count; i++)
        {
            var (g, d) = gross[i];
            // The sum is capped at gross, so valor_bruto minus valor_desconto never goes below
            // zero.
            gross[i] = (g, Math.Min(g, d + alloc[i]));
        }

        return gross;
    }

    /// <summary>
    /// CSOSNs accepted in Simples; any other code is still written, but an error is recorded.
    /// </summary>
    private static readonly string[] SimplesCsosn = { "102", "103", "300", "400", "500" };
    /// <summary>
    /// ICMS CSTs sent with the code only; 00 is the one CST that also gets base, rate and value.
    /// </summary>
    private static readonly string[] NormalCstWithoutValues = { "40", "41", "50", "60" };
    /// <summary>
    /// PIS and COFINS CSTs that also get base, rate and value fields.
    /// </summary>
    private static readonly string[] PisCofinsWithRate = { "01", "02" };

    private static JsonObject? BuildItem(
        SaleItem item,
        int number,
        decimal gross,
        decimal discount,
        bool simples,
        FiscalEnvironment environment,
        List<string> errors)
    {
        // The product must be loaded with the sale item; if it is missing, an error is recorded
        // and the item is skipped.
        var product = item.Product;
        if (product == null)
        {
            errors.Add($"Item {number}: produto #{item.ProductId} nao encontrado.");
            return null;
        }

        var tax = product.TaxProfile;
        var label = "Produto " + product.InternalCode + " - " + product.Description.Trim();

        // Product fields take priority over the tax profile; First falls back to the profile only
        // when the product value is null or whitespace.
        var ncm = Digits(First(product.Ncm, tax?.Ncm));
        if (ncm.Length != 8)
        {
            errors.Add(label + ": NCM invalido ou vazio (8 digitos).");
        }

        var cfop = Digits(First(product.Cfop, tax?.CfopConsumer));
        // An empty CFOP is not an error, but any other length than 4 digits is.
        if (cfop.Length == 0)
        {
            // Perfis fiscais sem CFOP herdam o fallback.
            cfop = "5102";
        }
        else if (cfop.Length != 4)
        {
            errors.Add(label + $": CFOP invalido ({cfop}).");
        }

        var unit = UnitCode(product);
        // Only item 1 carries the homologation notice; later items keep their own descriptions.
        var itemText = environment == FiscalEnvironment.Homologation && number == 1
            ? HomologationItemText
            : product.Description.Trim();

        // The product code falls back to the product Id when InternalCode is blank. The origin
        // uses the product value unless it is zero, then the profile value, then 0, and is clamped
        // to the range 0 to 8.
        var line = new JsonObject
        {
            ["numero_item"] = number.ToString(CultureInfo.InvariantCulture),
            ["codigo_produto"] = string.IsNullOrWhiteSpace(product.InternalCode)
                ? product.Id.ToString(CultureInfo.InvariantCulture)
                : product.InternalCode.Trim(),
            ["descricao"] = itemText.Length > MaxDescription ? itemText[..MaxDescription] : itemText,
            ["codigo_ncm"] = ncm,
            ["cfop"] = cfop,
            ["unidade_comercial"] = unit,
            ["unidade_tributavel"] = unit,
            ["quantidade_comercial"] = item.Quantity,
            ["quantidade_tributavel"] = item.Quantity,
            ["valor_unitario_comercial"] = item.UnitPrice,
            ["valor_unitario_tributavel"] = item.UnitPrice,
            ["valor_bruto"] = gross,
            ["codigo_barras_comercial"] = Gtin(product.Barcode),
            ["codigo_barras_tributavel"] = Gtin(product.Barcode),
            ["icms_origem"] = Math.Clamp(product.FiscalOrigin != 0 ? product.FiscalOrigin : tax?.FiscalOrigin ?? 0, 0, 8)
                .ToString(CultureInfo.InvariantCulture)
        };

        // valor_desconto is omitted when the discount is zero.
        if (discount > 0)
        {
            line["valor_desconto"] = discount;
        }

        var cest = Digits(First(product.Cest, tax?.Cest));
        // A CEST is included only with exactly 7 digits; any other value is dropped without an
        // error.
        if (cest.Length == 7)
        {
            line["cest"] = cest;
        }

        // Taxes use the net after the allocated discount. For example, gross 100, discount 10 and
        // ICMS rate 18 give a base of 90 and a value of 16.20.
        var net = gross - discount;
        AddIcms(line, product, tax, simples, net, label, errors);
        // A zero rate on the product falls back to the profile rate, then to 0.
        AddPisCofins(line, "pis", First(product.PisCst, tax?.PisCst), product.PisRate != 0 ? product.PisRate : tax?.PisRate ?? 0, simples, net, label, errors);
        AddPisCofins(line, "cofins", First(product.CofinsCst, tax?.CofinsCst), product.CofinsRate != 0 ? product.CofinsRate : tax?.CofinsRate ?? 0, simples, net, label, errors);

        return line;
    }

    private static void AddIcms(JsonObject line, Product product, TaxProfile? profile, bool simples, decimal net, string label, List<string> errors)
    {
        if (simples)
        {
            // An empty CSOSN defaults to 102. An unsupported CSOSN is still written to the line,
            // with an error recorded.
            var csosn = Digits(First(product.IcmsCsosn, profile?.IcmsCsosn));
            if (csosn.Length == 0)
            {
                csosn = "102";
            }

            if (!SimplesCsosn.Contains(csosn))
            {
                errors.Add(label + $": CSOSN {csosn} ainda nao suportado na NFC-e (use 102, 103, 300, 400 ou 500).");
            }

            line["icms_situacao_tributaria"] = csosn;
            return;
        }

        // Under the normal regime, an empty CST is an error and no ICMS fields are written.
        var cst = Digits(First(product.IcmsCst, profile?.IcmsCst));
        if (cst.Length == 0)
        {
            errors.Add(label + ": informe o CST do ICMS (empresa no regime normal).");
            return;
        }

        line["icms_situacao_tributaria"] = cst;
        if (cst == "00")
        {
            // Rates are percentages; the value is rounded to cents with midpoints away from zero.
            var rate = product.IcmsRate != 0 ? product.IcmsRate : profile?.IcmsRate ?? 0;
            line["icms_modalidade_base_calculo"] = "3";
            line["icms_base_calculo"] = net;
            line["icms_aliquota"] = rate;
            line["icms_valor"] = Decimal.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero);
        }
        else if (!NormalCstWithoutValues.Contains(cst))
        {
            errors.Add(label + $": CST {cst} do ICMS ainda nao suportado na NFC-e (use 00, 40, 41, 50 ou 60).");
        }
    }

    /// <summary>
    /// prefix forms the field names, for example pis_situacao_tributaria. An empty CST is an error
    /// under the normal regime and becomes 49 under Simples.
    /// </summary>
    private static void AddPisCofins(JsonObject line, string prefix, string cstValue, decimal rate, bool simples, decimal net, string label, List<string> errors)
    {
        var cst = Digits(cstValue);
        if (cst.Length == 0)
        {
            if (!simples)
            {
                errors.Add(label + $": informe o CST do {prefix.ToUpperInvariant()} (empresa no regime normal).");
                return;
            }

            cst = "49"; // Outras operações de saída (Simples Nacional)
        }

        // Left-padding turns a one-digit CST such as 1 into 01, both in the output and for the
        // rate check.
        line[prefix + "_situacao_tributaria"] = cst.PadLeft(2, '0');
        if (PisCofinsWithRate.Contains(cst.PadLeft(2, '0')))
        {
            line[prefix + "_base_calculo"] = net;
            line[prefix + "_aliquota_porcentual"] = rate;
            line[prefix + "_valor"] = Decimal.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Payments are taken in Id order, with amounts rounded to cents. Credit card, debit card and
    /// PIX codes (03, 04, 17) also get tipo_integracao set to 2.
    /// </summary>
    private static JsonArray BuildPayments(Sale sale, List<string> errors)
    {
        var payments = new JsonArray();
        decimal sum = 0;

        foreach (var payment in sale.Payments.OrderBy(p => p.Id))
        {
            var code = PaymentCode(payment.Method);
            var node = new JsonObject
            {
                ["forma_pagamento"] = code,
                ["valor_pagamento"] = Decimal.Round(payment.Amount, 2)
            };

            if (code is "03" or "04" or "17")
            {
                node["tipo_integracao"] = "2";
            }

            sum += Decimal.Round(payment.Amount, 2);
            payments.Add(node);
        }

        if (payments.Count == 0)
        {
            errors.Add("Venda sem forma de pagamento.");
        }
        else if (Decimal.Round(sum - sale.ChangeAmount, 2) != Decimal.Round(sale.TotalAmount, 2))
        {
            // Payments minus change must equal the total at two decimals. For example, 50.00 paid
            // in cash with 7.50 change matches a total of 42.50.
            errors.Add($"Pagamentos ({Money(sum)}) menos troco ({Money(sale.ChangeAmount)}) nao fecham com o total ({Money(sale.TotalAmount)}).");
        }

        return payments;
    }

    /// <summary>
    /// Methods without a listed code, including Other, map to 99.
    /// </summary>
    public static string PaymentCode(PaymentMethod method)
    {
        return method switch
        {
            PaymentMethod.Cash => "01",
            PaymentMethod.CreditCard => "03",
            PaymentMethod.DebitCard => "04",
            PaymentMethod.OnAccount => "05",
            PaymentMethod.Voucher => "10",
            PaymentMethod.Boleto => "15",
            PaymentMethod.Pix => "17",
            PaymentMethod.Transfer => "18",
            _ => "99"
        };
    }

    private static void AddRecipient(JsonObject body, Customer? customer, FiscalEnvironment environment)
    {
        // No recipient is added when there is no customer or the customer is flagged as consumidor
        // final.
        if (customer == null || customer.IsConsumidorFinal)
        {
            return;
        }

        // Eleven digits are sent as a CPF and fourteen as a CNPJ; any other length adds no
        // recipient fields at all.
        var document = Digits(customer.CpfCnpj);
        if (document.Length == 11)
        {
            body["cpf_destinatario"] = document;
        }
        else if (document.Length == 14)
        {
            body["cnpj_destinatario"] = document;
        }
        else
        {
            return;
        }

        var name = environment == FiscalEnvironment.Homologation
            ? HomologationRecipientText
            : customer.Nome.Trim();
        // Names are cut to their first 60 characters; an empty name is omitted, but the document
        // is still sent.
        if (name.Length > 0)
        {
            body["nome_destinatario"] = name.Length > 60 ? name[..60] : name;
        }

        body["indicador_inscricao_estadual_destinatario"] = "9"; // não contribuinte
    }

    private static string UnitCode(Product product)
    {
        // Products sold by weight are always KG, whatever their UnitType; unlisted unit types
        // become UN.
        return product.SoldByWeight ? "KG" : product.UnitType switch
        {
            ProductUnitType.KG => "KG",
            ProductUnitType.LT => "LT",
            ProductUnitType.CX => "CX",
            ProductUnitType.FD => "FD",
            _ => "UN"
        };
    }

    /// <summary>GTIN/EAN válido passa; o restante vira GTIN "SEM GTIN" (evita rejeição por cEAN inválido).</summary>
    public static string Gtin(string? barcode)
    {
        // Only 8, 12, 13 or 14 digits are accepted, and all zeros are rejected.
        var digits = Digits(barcode);
        if ((digits.Length != 8 && digits.Length is not 12 and not 13 and not 14) || digits.All(c => c == '0'))
        {
            return "SEM GTIN";
        }

        var sum = 0;
        // Weights alternate 3 and 1, starting with 3 on the digit next to the check digit. For
        // example, 4006381333931 gives a weighted sum of 89 and a check digit of (10 - 9) % 10 =
        // 1, which matches, so it passes.
        for (var i = digits.Length - 2; i >= 0; i--)
        {
            var weight = (digits.Length - 2 - i) % 2 == 0 ? 3 : 1;
            sum += (digits[i] - '0') * weight;
        }

        var check = (10 - sum % 10) % 10;
        return check == digits[^1] - '0' ? digits : "SEM GTIN";
    }

    /// <summary>
    /// Returns b as is when a is blank, even if b is null; callers pass the result to Digits, which
    /// treats null as empty.
    /// </summary>
    private static string First(string? a, string? b) => string.IsNullOrWhiteSpace(a) ? b : a;

    /// <summary>
    /// Keeps only digit characters, so "12.345-6" becomes "123456" and null becomes an empty
    /// string.
    /// </summary>
    public static string Digits(string? value) => new string((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Formats with Brazilian grouping for error messages, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
}
