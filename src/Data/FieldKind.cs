/*
 * Names the kinds of value a field can hold, from text to password.
 */
namespace ComputerSalesApp.Data;

internal enum FieldKind
{
    Text,
    Integer,
    Decimal,
    Date,
    Boolean,
    Combo,
    Status,
    Role,
    Password
}
