namespace PelveNor.Licensing.Shared;

/// <summary>
/// Numbers are explicit and shared by app and sales side; keep them stable.
/// </summary>
public enum LicenseTier
{
    Trial = 0, // Пробный период
    Pro = 1, // Покупка Pro
    Complete = 2, // Покупка Complete
}
