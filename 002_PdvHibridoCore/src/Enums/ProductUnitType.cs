/*
 * Unit types with no explicit values, so declaration order sets each number.
 */
namespace PdvHibrido.Core.Enums;

public enum ProductUnitType
{
    UN,
    KG,
    LT,
    CX,
    FD,
}
