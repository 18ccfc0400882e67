namespace PelveNor.Licensing.Shared;

/// <summary>
/// Explicit numbers are used on both sides; add new states without renumbering.
/// </summary>
public enum OrderStatus
{
    Pending = 0, // Ожидаем оплату
    Paid = 1, // Оплачен
    Refunded = 2, // Возврат средств
    Cancelled = 3, // Отмена
}
