/*
 * Static string helpers that relate a model's column type to a database column type such as
 * "nvarchar(50)". They normalise spelling for comparison, extract a length, classify character and
 * Unicode types, and map a store type to a CLR type.
 */
using System;

namespace PersonalRechnung.Data;

/// <summary>
/// Hilfsfunktionen zum Vergleich von Modell- und DB-Spaltentypen.
/// null/leer wird als "kein Typ" behandelt.
/// </summary>
public static class SpaltentypVergleich
{
    /// <summary>
    /// Prefix matching accepts sized types such as "varchar(100)", while text and ntext must match
    /// exactly.
    /// </summary>
    public static bool IstZeichenTyp(string? storeType)
    {
        if (string.IsNullOrWhiteSpace(storeType))
        {
            return false;
        }

        var t = storeType.Trim();
        return t.StartsWith("nvarchar", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("varchar", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("nchar", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("char", StringComparison.OrdinalIgnoreCase)
               || t.Equals("text", StringComparison.OrdinalIgnoreCase)
               || t.Equals("ntext", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two blank types match because both normalise to the empty string, and "NVARCHAR (MAX)"
    /// matches "nvarchar".
    /// </summary>
    public static bool Passt(string? modellTyp, string? dbTyp)
    {
        return string.Equals(Normalisiere(modellTyp), Normalisiere(dbTyp), StringComparison.Ordinal);
    }

    public static int? LaengeAusTyp(string? storeType)
    {
        if (string.IsNullOrWhiteSpace(storeType))
        {
            return null;
        }

        // Uses the first "(" and the last ")". So "nvarchar(50)" gives 50, while "nvarchar(max)"
        // or "decimal(18,2)" fail to parse and give null.
        var open = storeType.IndexOf('(');
        var close = storeType.LastIndexOf(')');
        if (open < 0 || close <= open)
        {
            return null;
        }

        var inhalt = storeType[(open + 1)..close].Trim();
        return int.TryParse(inhalt, out var wert) ? wert : null;
    }

    public static bool? IstUnicodeTyp(string? storeType)
    {
        if (string.IsNullOrWhiteSpace(storeType))
        {
            return null;
        }

        // Types that are neither, such as int, text or ntext, give null.
        var t = storeType.Trim().ToLowerInvariant();
        if (t.StartsWith("nvarchar", StringComparison.Ordinal) || t.StartsWith("nchar", StringComparison.Ordinal))
        {
            return true;
        }

        if (t.StartsWith("varchar", StringComparison.Ordinal) || t.StartsWith("char", StringComparison.Ordinal))
        {
            return false;
        }

        return null;
    }

    public static string Normalisiere(string? typ)
    {
        if (string.IsNullOrWhiteSpace(typ))
        {
            return string.Empty;
        }

        // Only the literal "(max)" is removed, so "nvarchar(50)" and "nvarchar(100)" still do not
        // match.
        return typ.Trim()
            .ToLowerInvariant()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("(max)", string.Empty, StringComparison.Ordinal);
    }

    public static Type? ClrTypAusStoreType(string? storeType)
    {
        if (string.IsNullOrWhiteSpace(storeType))
        {
            return null;
        }

        var t = storeType.Trim().ToLowerInvariant();
        // The size suffix is cut off before matching, so "decimal(18,2)" maps to decimal.
        var basis = t.Contains('(') ? t[..t.IndexOf('(')].Trim() : t;
        // Names without an explicit case reach the character-type check on the base name, so
        // "nvarchar" gives string, and anything else gives null.
        return basis switch
        {
            "bit" => typeof(bool),
            "tinyint" => typeof(byte),
            "smallint" => typeof(short),
            "int" or "integer" => typeof(int),
            "bigint" => typeof(long),
            "real" => typeof(float),
            "float" => typeof(double),
            "decimal" or "numeric" or "money" or "smallmoney" => typeof(decimal),
            "uniqueidentifier" => typeof(Guid),
            "date" => typeof(DateOnly),
            "time" => typeof(TimeOnly),
            "datetime" or "datetime2" or "smalldatetime" => typeof(DateTime),
            "datetimeoffset" => typeof(DateTimeOffset),
            "binary" or "varbinary" or "image" or "blob" => typeof(byte[]),
            _ when IstZeichenTyp(basis) => typeof(string),
            _ => null,
        };
    }
}
