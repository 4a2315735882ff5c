using System.Collections.Generic;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Printing;

namespace PdvHibrido.App.Printing;

/// <summary>
/// O cupom de uma venda concreta, pronto para sair em papel: a venda, as linhas
/// já montadas e as configurações que formaram o texto.
/// </summary>
/// <remarks>
/// Existe para separar quem <i>monta</i> do que <i>imprime</i>. A pré-visualização
/// das Configurações e a impressão real precisam produzir exatamente o mesmo
/// cupom — guardar também as configurações evita que, na simulação, o papel possa
/// ser recalculado de outro jeito (e fique diferente do que a impressora cospe).
/// </remarks>
public sealed record SaleReceipt(Sale Sale, IReadOnlyList<ReceiptLine> Lines, ReceiptSettings Settings);
