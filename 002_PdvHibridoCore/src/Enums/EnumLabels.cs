/*
 * Maps cash register, cash movement, payment method, purchase order and financial account enum
 * values to Portuguese display labels. Each method is a switch with one case per known value.
 * Unknown values fall back to the enum's own name, except in CashStatus.
 */
namespace PdvHibrido.Core.Enums;

public static class EnumLabels
{
    /// <summary>
    /// Any value other than Open, including undefined ones, shows as closed.
    /// </summary>
    public static string CashStatus(CashRegisterStatus s) => s switch
    {
        CashRegisterStatus.Open => "Aberto",
        _ => "Fechado"
    };

    public static string CashMovement(CashMovementType t) => t switch
    {
        CashMovementType.Opening => "Abertura",
        CashMovementType.Sale => "Venda",
        CashMovementType.Withdrawal => "Sangria",
        CashMovementType.Supply => "Suprimento",
        CashMovementType.Closing => "Fechamento",
        CashMovementType.ReceivableReceipt => "Recebimento fiado",
        _ => t.ToString()
    };

    /// <summary>
    /// These labels are for display only; the fiscal payment codes come from
    /// NfcePayloadBuilder.PaymentCode.
    /// </summary>
    public static string Payment(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Dinheiro",
        PaymentMethod.Pix => "PIX",
        PaymentMethod.DebitCard => "Debito",
        PaymentMethod.CreditCard => "Credito",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.Boleto => "Boleto",
        PaymentMethod.OnAccount => "Fiado",
        PaymentMethod.Voucher => "Vale refeicao/alimentacao",
        PaymentMethod.Other => "Outros",
        _ => m.ToString()
    };

    public static string PurchaseStatus(PurchaseOrderStatus s) => s switch
    {
        PurchaseOrderStatus.Open => "Aberto",
        PurchaseOrderStatus.Sent => "Enviado",
        PurchaseOrderStatus.PartiallyReceived => "Parcial",
        PurchaseOrderStatus.Finalized => "Finalizado",
        PurchaseOrderStatus.Cancelled => "Cancelado",
        _ => s.ToString()
    };

    public static string FinancialStatus(FinancialAccountStatus s) => s switch
    {
        FinancialAccountStatus.Pending => "Pendente",
        FinancialAccountStatus.Partial => "Parcial",
        FinancialAccountStatus.Paid => "Pago",
        FinancialAccountStatus.Cancelled => "Cancelado",
        _ => s.ToString()
    };
}
