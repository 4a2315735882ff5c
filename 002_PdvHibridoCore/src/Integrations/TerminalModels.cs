namespace PdvHibrido.Core.Integrations;

/// <summary>Configuração da maquininha PagBank.</summary>
public sealed class PagBankSettings
{
    public bool Enabled { get; set; }
    /// <summary>Porta COM do terminal, ex. "COM3".</summary>
    public string ComPort { get; set; } = string.Empty;
    public bool Simulation { get; set; }
}

/// <summary>Configuração do Mercado Pago.</summary>
public sealed class MercadoPagoSettings
{
    public bool Enabled { get; set; }
    public string TerminalId { get; set; } = string.Empty;
    public string? AccessToken { get; set; }
    public bool Simulation { get; set; }
    public bool PrintTicket { get; set; }
    /// <summary>Pix cobrado pela própria maquininha.</summary>
    public bool PixOnTerminal { get; set; }

    public bool HasAccessToken => !string.IsNullOrWhiteSpace(AccessToken);
    /// <summary>
    /// A token longer than 8 characters shows its first 7 and last 4, so a 40-character token shows
    /// 11 of them. A token of 1 to 8 characters shows only "****". A null or blank token gives an
    /// empty string.
    /// </summary>
    public string MaskedToken => HasAccessToken && AccessToken!.Length > 8
        ? string.Concat(AccessToken!.AsSpan(0, 7), "...", AccessToken.AsSpan(AccessToken.Length - 4))
        : (HasAccessToken ? "****" : string.Empty);
}

/// <summary>Resultado de uma cobrança na maquininha.</summary>
public sealed class TerminalResult
{
    public bool Success { get; init; }
    public int ReturnCode { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? TransactionCode { get; init; }
    public string? HostNsu { get; init; }
    public string? CardBrand { get; init; }
    public string? Bin { get; init; }
    public string? Holder { get; init; }
    public string? UserReference { get; init; }
    public string? TerminalSerial { get; init; }
    public string? Date { get; init; }
    public string? Time { get; init; }
    public bool Simulated { get; init; }

    /// <summary>Rastro para a referência da venda: código da transação + NSU.</summary>
    public string? ExternalReference => string.Join(" ",
        new[] { TransactionCode, string.IsNullOrWhiteSpace(HostNsu) ? null : "NSU " + HostNsu }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>Id do registro de auditoria onde o resultado foi persistido.</summary>
    public int? LogId { get; set; }
}

/// <summary>Estado da biblioteca nativa e do acesso USB, para o botão Testar do PagBank.</summary>
public sealed class TerminalDiagnostics
{
    public bool LibraryFound { get; init; }
    public string? LibraryVersion { get; init; }
    public string? LibraryPath { get; init; }
    public bool Is64BitProcess { get; init; }
    public string Detail { get; init; } = string.Empty;
}

/// <summary>Uma pedido de cobrança na maquininha.</summary>
public sealed class TerminalChargeRequest
{
    public decimal Amount { get; set; }
    public TerminalCardType CardType { get; set; }
    /// <summary>
    /// The default of 1 means a single payment. Validate rejects 0 and values above 12.
    /// </summary>
    public int Installments { get; set; } = 1;   // parcelas (só crédito)
    public int? UserId { get; set; }             // quem operou o caixa
}

/// <summary>Dispositivo de série disponível na máquina (COM física ou emparelhada em Bluetooth).</summary>
public sealed record SerialPortInfo(string Name, bool IsBluetooth, string Description)
{
    public string Label => IsBluetooth ? $"{Name} (Bluetooth)" : $"{Name} ({Description})";
}

/// <summary>
/// Regras da cobrança validáveis sem a maquininha; bloqueiam no caixa antes de ir à máquina.
/// </summary>
public static class TerminalRules
{
    public const int MaxInstallments = 12;
    public const decimal MinAmount = 1.00m;
    public const decimal MinInstallmentAmount = 5.00m;

    /// <summary>Devolve mensagem de erro de negócio, ou null quando a cobrança pode seguir.</summary>
    public static string? Validate(TerminalChargeRequest request)
    {
        // Checks run in order and return the first failing message, so an amount below the minimum
        // is reported before any installment problem.
        if (request.Amount < MinAmount)
            return "A maquininha nao aceita cobrancas abaixo de R$ 1,00.";
        if (request.Installments is < 1 or > MaxInstallments)
            return $"Parcelamento deve ser de 1 a {MaxInstallments} vezes.";
        // Installments are allowed only on credit. Debit, voucher and Pix must be a single
        // payment.
        if (request.Installments > 1 && request.CardType != TerminalCardType.Credit)
            return "Parcelamento so e permitido no credito.";
        // Uses decimal division. R$ 50,00 in 12 gives 4.1666... per installment and is rejected;
        // R$ 60,00 in 12 gives exactly 5.00 and passes.
        if (request.Installments > 1 && request.Amount / request.Installments < MinInstallmentAmount)
            return "Cada parcela precisa ser de pelo menos R$ 5,00.";
        return null;
    }

    /// <summary>Mapeia o método de pagamento do PDV para o tipo de cartão da maquininha.</summary>
    public static TerminalCardType? CardTypeFor(Enums.PaymentMethod method) => method switch
    {
        Enums.PaymentMethod.CreditCard => TerminalCardType.Credit,
        Enums.PaymentMethod.DebitCard => TerminalCardType.Debit,
        Enums.PaymentMethod.Voucher => TerminalCardType.Voucher,
        _ => null,
    };

    /// <summary>
    /// The fallback covers integer values outside the declared members.
    /// </summary>
    public static string Label(TerminalCardType type) => type switch
    {
        TerminalCardType.Credit => "Credito",
        TerminalCardType.Debit => "Debito",
        TerminalCardType.Voucher => "Voucher",
        TerminalCardType.Pix => "Pix",
        _ => type.ToString(),
    };
}
