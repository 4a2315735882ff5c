/*
 * Three sale states, each given an explicit number starting at zero.
 */
namespace PdvHibrido.Core.Enums;

public enum SaleStatus { Open = 0, Finalized = 1, Cancelled = 2 }
