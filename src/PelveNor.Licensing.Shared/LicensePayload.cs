using System;

namespace PelveNor.Licensing.Shared;

/// <summary>
/// Полезная нагрузка лицензионного ключа. Содержит факты, которые нужно проверить офлайн:
/// тариф, контактные данные, сроки, привязка к компьютеру.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>Тариф пользователя.</summary>
    public LicenseTier Tier { get; init; }

    /// <summary>UTC дата выдачи.</summary>
    public DateTime IssuedAt { get; init; }

    /// <summary>
    /// Истечение срока действия (только для лицензий с ограниченным сроком).
    /// NULL - бессрочно.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Email покупателя для отображения в приложении. Может быть пустым для лицензий без почты.</summary>
    public string Email { get; init; } = "";

    /// <summary>Внутренний ID заказа</summary>
    public string OrderId { get; init; } = "";

    /// <summary>Максимум машин на один ключ.</summary>
    public int MaxActivations { get; init; } = 3;

    /// <summary>
    /// Привязанный отпечаток компьютера.
    /// Если пустой - привязки нет.
    /// </summary>
    public string MachineFingerprint { get; init; } = "";
}
