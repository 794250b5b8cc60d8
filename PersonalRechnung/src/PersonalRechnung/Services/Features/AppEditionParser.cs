/*
 * Turns a stored or licensed edition string into an AppEdition, ignoring case. "Einfach" also
 * means Basis, and null, empty or unknown text yields Pro.
 */
namespace PersonalRechnung.Services.Features;

public static class AppEditionParser
{
    public static AppEdition Parse(string? value)
    {
        if (string.Equals(value, "Frei", StringComparison.OrdinalIgnoreCase))
            return AppEdition.Frei;
        if (string.Equals(value, "Basis", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Einfach", StringComparison.OrdinalIgnoreCase))
            return AppEdition.Basis;
        return AppEdition.Pro;
    }
}
