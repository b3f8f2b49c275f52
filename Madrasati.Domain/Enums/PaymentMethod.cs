/*
 * The ways a payment can be made, cash first.
 */
namespace Madrasati.Domain.Enums;

public enum PaymentMethod
{
    Cash,
    BaridiMob,
    Ccp,
    BankTransfer,
    Cheque
}
