/*
 * Payment methods, each pinned to an explicit number from 0 to 8.
 */
namespace PdvHibrido.Core.Enums;

public enum PaymentMethod
{
    Cash = 0,
    Pix = 1,
    DebitCard = 2,
    CreditCard = 3,
    Transfer = 4,
    Boleto = 5,
    OnAccount = 6,
    Voucher = 7,
    Other = 8,
}
