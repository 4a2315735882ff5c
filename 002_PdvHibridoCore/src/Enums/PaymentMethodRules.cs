namespace PdvHibrido.Core.Enums;

/// <summary>
/// Regras por tipo de pagamento: só os pagamentos com cartão cobram taxa da operadora.
/// </summary>
public static class PaymentMethodRules
{
    public static bool AllowsFee(PaymentMethod method)
        => method is PaymentMethod.DebitCard or PaymentMethod.CreditCard or PaymentMethod.Voucher;
}
