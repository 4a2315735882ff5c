/*
 * Bundles the shared state and collaborators for one checkout: the cart and payment collections,
 * the services it calls, the auth session, the open cash register and a WPF owner object. Every
 * required property must be set in the object initializer and cannot change afterwards, while the
 * override flags and ids stay settable.
 */
using System.Collections.ObjectModel;
using System.Windows;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views.Forms;

public sealed class PosCheckoutContext
{
    public required ObservableCollection<CartLine> Cart { get; init; }

    public required ObservableCollection<PaymentLine> Payments { get; init; }

    public required ISaleService Sales { get; init; }

    public required IPaymentMethodService PaymentMethods { get; init; }

    public required ICardTerminalGateway Terminal { get; init; }

    public required ReceiptPrinter Receipts { get; init; }

    public required ICustomerService Customers { get; init; }

    public required AuthSession Session { get; init; }

    public required SessionManager SessionManager { get; init; }

    public required IAuthService Auth { get; init; }

    public required CashRegister OpenCash { get; init; }

    public required DependencyObject Owner { get; init; }

    /// <summary>
    /// Both callbacks are optional init-only values and may be left null, so anything invoking them
    /// must check for null first.
    /// </summary>
    public Action? OnCheckoutSuccess { get; init; }

    public Action? RefreshParentTotals { get; init; }

    /// <summary>
    /// Unlike the required members, these flags have public setters and can be changed after
    /// construction.
    /// </summary>
    public bool DiscountOverrideGranted { get; set; }

    public bool CreditOverrideGranted { get; set; }

    /// <summary>
    /// Null when no comanda is assigned.
    /// </summary>
    public int? ComandaId { get; set; }

    /// <summary>
    /// Cliente pré-selecionado no checkout (ex.: venda em nome de cliente na comanda).
    /// </summary>
    public int? PreselectedCustomerId { get; set; }

    /// <summary>
    /// Defaults to zero when the initializer omits it.
    /// </summary>
    public decimal InitialDiscountAmount { get; set; }
}
