using System.Globalization;

// GveUI - shared formatting for the UI
public static class GveUI
{
    /// <summary>
    /// The number with thousands separators, e.g. 12,500.
    /// </summary>
    public static string IntToUI(int value)
    {
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }
}
