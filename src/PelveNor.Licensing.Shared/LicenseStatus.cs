namespace PelveNor.Licensing.Shared;

/// <summary>
/// Values are implicit and follow declaration order from zero, so reordering or inserting members
/// renumbers them.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Есть ключ, подпись верна</summary>
    Valid,
    /// <summary>Ключ недействителен</summary>
    Invalid,
    /// <summary>Срок действия ключа истек</summary>
    Expired,
    /// <summary>Ключ правильный, но привязка к чужому ПК</summary>
    WrongMachine,
    /// <summary>Ключ отозван</summary>
    Revoked,
    /// <summary>Ключ не активирован</summary>
    NotActivated,
}
