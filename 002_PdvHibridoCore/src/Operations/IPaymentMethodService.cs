/*
 * Contract for the configurable payment method list: listing with an optional active-only filter,
 * a combined create-or-update save, and active toggling.
 */
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>CRUD de formas de pagamento cadastráveis.</summary>
public interface IPaymentMethodService
{
    Task<IReadOnlyList<PaymentMethodOption>> ListAsync(bool activeOnly = false, CancellationToken ct = default);

    /// <summary>Cria ou atualiza.</summary>
    Task<OpResult> SaveAsync(PaymentMethodOption input, CancellationToken ct = default);

    /// <summary>
    /// Takes only the id, so the caller never states the resulting active state.
    /// </summary>
    Task<OpResult> ToggleActiveAsync(int id, CancellationToken ct = default);
}
