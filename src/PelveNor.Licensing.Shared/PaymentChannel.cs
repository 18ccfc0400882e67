/*
 * Enumerates payment channels; explicit integer values keep each member's number fixed if members
 * are reordered.
 */
namespace PelveNor.Licensing.Shared;

public enum PaymentChannel
{
    Robokassa = 0,
    Telegram = 1,
    Manual = 2,
    P2P = 3,
}
