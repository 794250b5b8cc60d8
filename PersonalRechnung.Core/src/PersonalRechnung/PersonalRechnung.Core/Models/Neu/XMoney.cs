namespace PersonalRechnung.Core.Models.Neu;

/// <summary>
/// Geldbetrag als ganzzahlige Cents mit Währungscode.
/// </summary>
public readonly struct XMoney : IEquatable<XMoney>, IComparable<XMoney>
{
    /// <summary>Wert in Cents (kleinste Währungseinheit)</summary>
    public long Cents { get; }
    /// <summary>
    /// Währungscode (in Großbuchstaben)
    /// </summary>
    public string Currency { get; }

    /// <summary>
    /// A null currency throws from ToUpperInvariant. Uppercasing makes "eur" and "EUR" equal, and
    /// default(XMoney) has a null Currency.
    /// </summary>
    public XMoney(long cents, string currency = "EUR")
    {
        Cents = cents;
        Currency = currency.ToUpperInvariant();
    }

    /// <summary>Erstellt XMoney aus einem Decimal-Wert (Runde auf 2 Nachkommastellen)</summary>
    public static XMoney FromDecimal(decimal value, string currency = "EUR")
    {
        // Rounds half away from zero, e.g. 1.005 gives 101 cents and -1.005 gives -101. Values
        // beyond the long range throw OverflowException.
        return new XMoney((long)Math.Round(value * 100, MidpointRounding.AwayFromZero), currency);
    }

    /// <summary>Null-Wert mit bestimmter Währung</summary>
    public static XMoney Zero(string currency = "EUR") => new(0, currency);

    /// <summary>Konvertiert zurück zu Decimal (für Persistenz oder Anzeige)</summary>
    public decimal ToDecimal() => Cents / 100m;

    /// <summary>
    /// The decimal separator follows the current culture, e.g. "12,50 EUR" under German culture.
    /// </summary>
    public override string ToString() => $"{ToDecimal():0.00} {Currency}";

    /// <summary>Locale-formatierte Anzeige (z.B. 1.234,56 in deutsche Kultur)</summary>
    public string ToDisplayString(IFormatProvider? provider = null) =>
        ToDecimal().ToString("N2", provider);

    // Verhindere Mixed-Währungs-Operationen zur Laufzeit
    private void AssertSameCurrency(XMoney other)
    {
        // Ordinal comparison of the uppercased codes.
        if (Currency != other.Currency)
            throw new InvalidOperationException(
                $"Währungs-Mismatch: {Currency} und {other.Currency} können nicht kombiniert werden.");
    }

    // Arithmetische Operationen
    public static XMoney operator +(XMoney a, XMoney b)
    {
        a.AssertSameCurrency(b);
        return new XMoney(a.Cents + b.Cents, a.Currency);
    }

    public static XMoney operator -(XMoney a, XMoney b)
    {
        a.AssertSameCurrency(b);
        return new XMoney(a.Cents - b.Cents, a.Currency);
    }

    /// <summary>
    /// Integer factors stay exact and need no rounding or currency check.
    /// </summary>
    public static XMoney operator *(XMoney a, long factor) => new(a.Cents * factor, a.Currency);
    public static XMoney operator *(long factor, XMoney a) => a * factor;

    /// <summary>
    /// Rounds the product half away from zero, e.g. 999 cents times 0.19 is 189.81 and gives 190.
    /// </summary>
    public static XMoney operator *(XMoney a, decimal factor) =>
        new((long)Math.Round(a.Cents * factor, MidpointRounding.AwayFromZero), a.Currency);

    public static XMoney operator *(decimal factor, XMoney a) => a * factor;

    // Vergleiche
    public static bool operator >(XMoney a, XMoney b) { a.AssertSameCurrency(b); return a.Cents > b.Cents; }
    public static bool operator <(XMoney a, XMoney b) { a.AssertSameCurrency(b); return a.Cents < b.Cents; }
    public static bool operator >=(XMoney a, XMoney b) { a.AssertSameCurrency(b); return a.Cents >= b.Cents; }
    public static bool operator <=(XMoney a, XMoney b) { a.AssertSameCurrency(b); return a.Cents <= b.Cents; }
    /// <summary>
    /// Equality also compares currency but never throws. Different currencies are simply unequal,
    /// while the ordering operators throw.
    /// </summary>
    public static bool operator ==(XMoney a, XMoney b) => a.Equals(b);
    public static bool operator !=(XMoney a, XMoney b) => !a.Equals(b);

    // Mathematische Hilfsoperationen
    public XMoney Abs() => new(System.Math.Abs(Cents), Currency);
    public XMoney Negate() => new(-Cents, Currency);

    /// <summary>Verteilt den Betrag gleichmäßig auf die Teile (der Rest geht centweise an die ersten Teile)</summary>
    public XMoney[] Split(int parts)
    {
        // Fewer than one part throws, so the division below never divides by zero.
        ArgumentOutOfRangeException.ThrowIfLessThan(parts, 1);
        long share = Cents / parts;
        // The remainder takes the sign of Cents. 100 into 3 gives 34, 33, 33, and -10 into 3 gives
        // -4, -3, -3.
        long remainder = Cents % parts;
        var result = new XMoney[parts];
        for (int i = 0; i < parts; i++)
            result[i] = new XMoney(share + (i < Math.Abs(remainder) ? Math.Sign(remainder) : 0), Currency);
        return result;
    }

    /// <summary>Teilt den Betrag ganzzahlig und liefert Quotient und Rest</summary>
    public (XMoney Quotient, XMoney Remainder) DivideWithRemainder(int divisor)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(divisor, 1);
        // Truncates toward zero, e.g. 100 by 3 gives 33 and remainder 1, and -100 by 3 gives -33
        // and -1.
        return new(new XMoney(Cents / divisor, Currency), new XMoney(Cents % divisor, Currency));
    }

    // Zustandsprüfungen (z.B. Negativsaldo prüfen)

    public bool IsZero => Cents == 0;
    /// <summary>Ist der Betrag negativ?</summary>
    public bool IsNegative => Cents < 0;
    /// <summary>Ist der Betrag positiv?</summary>
    public bool IsPositive => Cents > 0;

    /// <summary>Pickt das Minimum beider Werte</summary>
    public XMoney Min(XMoney other)
    {
        AssertSameCurrency(other);
        // On a tie the current value is returned.
        return Cents <= other.Cents ? this : other;
    }

    /// <summary>Pickt das Maximum beider Werte</summary>
    public XMoney Max(XMoney other)
    {
        AssertSameCurrency(other);
        return Cents >= other.Cents ? this : other;
    }

    // IEquatable & IComparable
    public bool Equals(XMoney other) => Cents == other.Cents && Currency == other.Currency;
    /// <summary>
    /// A boxed value of another type, or null, is unequal.
    /// </summary>
    public override bool Equals(object? obj) => obj is XMoney other && Equals(other);
    /// <summary>
    /// Combines the same two fields as Equals, so equal values hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Cents, Currency);

    public int CompareTo(XMoney other)
    {
        // Throws on mixed currencies, so sorting a list with several currencies fails.
        AssertSameCurrency(other);
        return Cents.CompareTo(other.Cents);
    }

    // Implicit Conversions für Ergonomie
    public static implicit operator XMoney(decimal value) => FromDecimal(value);
    /// <summary>
    /// The implicit decimal conversion above always yields EUR and rounds to cents, e.g. 2.345
    /// becomes 235 cents. Converting back must be explicit.
    /// </summary>
    public static explicit operator decimal(XMoney money) => money.ToDecimal();
}

/// <summary>Helper-Methoden für LINQ-Kompatibilität</summary>
public static class XMoneyExtensions
{
    /// <summary>Summiert eine Sequenz von Money-Werten</summary>
    public static XMoney Sum(this IEnumerable<XMoney> source, string currency = "EUR")
        => source.Aggregate(XMoney.Zero(currency), (acc, m) => acc + m);

    /// <summary>Summiert eine Sequenz von Money-Werten</summary>
    public static XMoney Sum<T>(this IEnumerable<T> source, Func<T, XMoney> selector, string currency = "EUR")
        => source.Select(selector).Sum(currency);
}

/// <summary>Einfache Darstellung eines Betrags als Cents mit Währungscode.</summary>
public record XMoneyCentsWithCurrency(long Cents, string Currency);
