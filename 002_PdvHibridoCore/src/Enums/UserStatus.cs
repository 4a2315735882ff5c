/*
 * States start at 1, so an unset zero is neither one.
 */
namespace PdvHibrido.Core.Enums;

public enum UserStatus { Active = 1, Inactive = 2 }
