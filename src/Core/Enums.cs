/*
 * Modes, sale states and payment methods stored on Settings and sale rows.
 */
namespace POS.Core.Enums;

public enum SystemMode
{
    Server,
    Counter
}

public enum SaleStatus
{
    Draft,
    Completed
}

public enum PaymentMethod
{
    Cash
}
