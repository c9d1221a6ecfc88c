// Stand-in for the game's Mafi.Core assembly (namespace Mafi): only the members that the mod, the
// example and the tests call. A build for the game references the game's own assembly instead.
using System;
using System.Globalization;

namespace Mafi {

    public static class Log {
        public static void Info(string message) => Write("INFO", message);
        public static void Warning(string message) => Write("WARNING", message);
        public static void Error(string message) => Write("ERROR", message);

        private static void Write(string level, string message) => Console.WriteLine($"[{level}] {message}");
    }

    /// <summary>
    /// Fixed-point number: a 32-bit raw value of which the low FRACTION_BITS bits are the fraction.
    /// Products wrap on overflow as int arithmetic does.
    /// </summary>
    public readonly struct Fix32 : IEquatable<Fix32> {
        private const int FRACTION_BITS = 16;
        private const int ONE_RAW = 1 << FRACTION_BITS;

        public static readonly Fix32 Zero = new Fix32(0);
        public static readonly Fix32 One = new Fix32(ONE_RAW);
        public static readonly Fix32 MaxValue = new Fix32(int.MaxValue);
        public static readonly Fix32 MinValue = new Fix32(int.MinValue);

        internal readonly int RawValue;

        internal Fix32(int rawValue) {
            RawValue = rawValue;
        }

        public static Fix32 FromFloat(float value) => new Fix32((int)Math.Round((double)value * ONE_RAW));

        public static Fix32 operator *(Fix32 lhs, Fix32 rhs) =>
            new Fix32(unchecked((int)(((long)lhs.RawValue * rhs.RawValue) >> FRACTION_BITS)));

        public static Fix32 operator /(Fix32 lhs, Fix32 rhs) =>
            new Fix32(unchecked((int)(((long)lhs.RawValue << FRACTION_BITS) / rhs.RawValue)));

        public static bool operator ==(Fix32 lhs, Fix32 rhs) => lhs.RawValue == rhs.RawValue;
        public static bool operator !=(Fix32 lhs, Fix32 rhs) => lhs.RawValue != rhs.RawValue;
        public static bool operator <(Fix32 lhs, Fix32 rhs) => lhs.RawValue < rhs.RawValue;
        public static bool operator >(Fix32 lhs, Fix32 rhs) => lhs.RawValue > rhs.RawValue;
        public static bool operator <=(Fix32 lhs, Fix32 rhs) => lhs.RawValue <= rhs.RawValue;
        public static bool operator >=(Fix32 lhs, Fix32 rhs) => lhs.RawValue >= rhs.RawValue;

        public bool Equals(Fix32 other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Fix32 other && Equals(other);
        public override int GetHashCode() => RawValue;

        public override string ToString() =>
            ((double)RawValue / ONE_RAW).ToString("0.#####", CultureInfo.InvariantCulture);
    }

    /// <summary>A ratio kept in ten-thousandths: 10000 is 100%.</summary>
    public readonly struct Percent {
        private const int ONE_HUNDRED_PERCENT_RAW = 10000;

        internal readonly int RawValue;

        internal Percent(int rawValue) {
            RawValue = rawValue;
        }

        public static Percent FromFloat(float ratio) => new Percent((int)Math.Round((double)ratio * ONE_HUNDRED_PERCENT_RAW));

        public float ToFloat() => (float)RawValue / ONE_HUNDRED_PERCENT_RAW;

        internal int ScaleInt(int value) => (int)Math.Round((double)value * RawValue / ONE_HUNDRED_PERCENT_RAW);

        public override string ToString() => (RawValue / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    public readonly struct Quantity {
        public readonly int Value;

        internal Quantity(int value) {
            Value = value;
        }

        public PartialQuantity AsPartial => new PartialQuantity(Fix32.FromFloat(Value));

        public static Quantity operator /(Quantity quantity, int divisor) => new Quantity(quantity.Value / divisor);

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A quantity that keeps a fraction.</summary>
    public readonly struct PartialQuantity {
        public readonly Fix32 Value;

        internal PartialQuantity(Fix32 value) {
            Value = value;
        }

        public static PartialQuantity operator /(PartialQuantity quantity, int divisor) =>
            new PartialQuantity(new Fix32(quantity.Value.RawValue / divisor));

        public override string ToString() => Value.ToString();
    }

    public readonly struct Duration {
        public readonly int Ticks;

        internal Duration(int ticks) {
            Ticks = ticks;
        }

        public override string ToString() => $"{Ticks} ticks";
    }

    /// <summary>A distance in tiles, here used as a speed in tiles per tick.</summary>
    public readonly struct RelTile1f {
        public readonly Fix32 Value;

        public RelTile1f(Fix32 value) {
            Value = value;
        }

        public override string ToString() => Value.ToString();
    }

    public readonly struct MechPower {
        public readonly int Kw;

        public MechPower(int kw) {
            Kw = kw;
        }

        public MechPower ScaledBy(Percent percent) => new MechPower(percent.ScaleInt(Kw));

        public override string ToString() => $"{Kw} kW";
    }

    public readonly struct Electricity {
        public readonly int Kw;

        public Electricity(int kw) {
            Kw = kw;
        }

        public Electricity ScaledBy(Percent percent) => new Electricity(percent.ScaleInt(Kw));

        public override string ToString() => $"{Kw} kW";
    }

    public static class IntExtensions {
        public static Quantity Quantity(this int value) => new Quantity(value);
        public static Duration Ticks(this int ticks) => new Duration(ticks);
        public static Percent Percent(this int percent) => new Mafi.Percent(percent * 100);
    }

    /// <summary>Named in the mod's signatures only.</summary>
    public sealed class DependencyResolver { }

    /// <summary>Named in the mod's signatures only.</summary>
    public sealed class VersionSlim { }
}
