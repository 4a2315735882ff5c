using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Printing;

/// <summary>Alinhamento de um bloco de cupom.</summary>
public enum ReceiptAlign { Left, Center, Right }

/// <summary>
/// Quando o cupom é impresso.
/// </summary>
public enum ReceiptPrintMode { Never, Ask, Always }
