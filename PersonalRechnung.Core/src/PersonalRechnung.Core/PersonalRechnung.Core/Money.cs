/*
 * Represents an amount of money as a whole number of cents in a long. Conversions from decimal
 * round half away from zero, and all arithmetic works on the cents. Equality, hashing and ordering
 * depend only on Cents. Split and DivideWithRemainder divide an amount without losing cents.
 */
using System;

namespace PersonalRechnung.Core;

/// <summary>
/// Geldbetrag in ganzen Cent.
/// </summary>
public readonly struct Money : IEquatable<Money>, IComparable<Money>, IComparable
{
    public long Cents { get; }

    [System.Text.Json.Serialization.JsonConstructor]
    public Money(long cents)
    {
        Cents = cents;
    }

    /// <summary>
    /// The value is scaled to cents and then rounded: 1.005m gives 100.5, which rounds to 101
    /// cents, and -1.005m gives -101.
    /// </summary>
    public static Money FromDecimal(decimal value) =>
        new Money((long)Math.Round(value * 100m, MidpointRounding.AwayFromZero));

    public static Money Zero() => new Money(0L);

    public decimal ToDecimal() => (decimal)Cents / 100m;

    public override string ToString() => ToDecimal().ToString("0.00");

    public string ToDisplayString(IFormatProvider? provider = null) => ToDecimal().ToString("N2", provider);

    public static Money operator +(Money a, Money b) => new Money(a.Cents + b.Cents);

    public static Money operator -(Money a, Money b) => new Money(a.Cents - b.Cents);

    public static Money operator *(Money a, int factor) => new Money(a.Cents * factor);

    public static Money operator *(int factor, Money a) => new Money(a.Cents * factor);

    public static Money operator *(Money a, long factor) => new Money(a.Cents * factor);

    public static Money operator *(long factor, Money a) => new Money(a.Cents * factor);

    /// <summary>
    /// The cents are multiplied first and then rounded, so 199 cents times 0.5m gives 99.5, which
    /// becomes 100 cents.
    /// </summary>
    public static Money operator *(Money a, decimal factor) =>
        new Money((long)Math.Round(a.Cents * factor, MidpointRounding.AwayFromZero));

    public static Money operator *(decimal factor, Money a) =>
        new Money((long)Math.Round(a.Cents * factor, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Integer division truncates toward zero, so 101 cents divided by 2 gives 50 and the odd cent
    /// is dropped. Split or DivideWithRemainder keep that cent.
    /// </summary>
    public static Money operator /(Money a, int divisor) => new Money(a.Cents / divisor);

    /// <summary>
    /// The decimal is converted to cents with a cast, which truncates instead of rounding, so
    /// 0.005m subtracts 0 cents.
    /// </summary>
    public static Money operator -(Money a, decimal b) => new Money(a.Cents - (long)(b * 100m));

    public static bool operator >(Money a, Money b) => a.Cents > b.Cents;

    public static bool operator <(Money a, Money b) => a.Cents < b.Cents;

    public static bool operator >=(Money a, Money b) => a.Cents >= b.Cents;

    public static bool operator <=(Money a, Money b) => a.Cents <= b.Cents;

    public static bool operator ==(Money a, Money b) => a.Equals(b);

    public static bool operator !=(Money a, Money b) => !a.Equals(b);

    public Money Abs() => new Money(Math.Abs(Cents));

    public Money Negate() => new Money(-Cents);

    /// <summary>
    /// Verteilt den Betrag auf <paramref name="parts"/> Anteile; der Rest in Cent wird auf die ersten Anteile verteilt.
    /// </summary>
    public Money[] Split(int parts)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(parts, 1);

        // In C# the remainder takes the sign of Cents. For 10 cents in 3 parts, basis is 3 and
        // rest is 1, giving [4,3,3]. For -7 cents, basis is -2 and rest is -1, giving [-3,-2,-2].
        // The parts always add up to Cents.
        long basis = Cents / parts;
        long rest = Cents % parts;
        Money[] anteile = new Money[parts];

        for (int i = 0; i < parts; i++)
        {
            anteile[i] = new Money(basis + (i < Math.Abs(rest) ? Math.Sign(rest) : 0));
        }

        return anteile;
    }

    public (Money, Money) DivideWithRemainder(int divisor)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(divisor, 1);
        // The remainder has the same sign as Cents, so quotient times divisor plus remainder gives
        // back the original amount.
        return (new Money(Cents / divisor), new Money(Cents % divisor));
    }

    public static implicit operator Money(decimal value) => FromDecimal(value);

    public static explicit operator decimal(Money money) => money.ToDecimal();

    public bool Equals(Money other) => Cents == other.Cents;

    public override bool Equals(object? obj) => obj is Money other && Equals(other);

    public override int GetHashCode() => Cents.GetHashCode();

    public int CompareTo(Money other) => Cents.CompareTo(other.Cents);

    int IComparable.CompareTo(object? obj)
    {
        // Null sorts before any Money value.
        if (obj is null)
        {
            return 1;
        }

        if (obj is Money other)
        {
            return CompareTo(other);
        }

        throw new ArgumentException("Money kann nicht mit " + obj.GetType().Name + " verglichen werden.", nameof(obj));
    }

    public bool IsZero => Cents == 0L;

    public bool IsNegative => Cents < 0L;

    public bool IsPositive => Cents > 0L;

    /// <summary>
    /// When the amounts are equal, this instance is returned.
    /// </summary>
    public Money Min(Money other) => Cents > other.Cents ? other : this;

    public Money Max(Money other) => Cents < other.Cents ? other : this;
}
