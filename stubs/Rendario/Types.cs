// Stand-in for the maker's unit library Rendario.Types: lengths, times and percentages with real
// unit arithmetic, value equality, comparison, parsing ("2.5 µm", "1 ms", "100%") and formatting.
using System;
using System.Globalization;
using System.Linq;

namespace Rendario.Types
{
    /// <summary>A length unit; its factor converts a value in this unit to meters.</summary>
    public sealed class LinearUnit
    {
        public static readonly LinearUnit Nanometers = new LinearUnit("nm", 1e-9);
        public static readonly LinearUnit Micrometers = new LinearUnit("µm", 1e-6);
        public static readonly LinearUnit Millimeters = new LinearUnit("mm", 1e-3);
        public static readonly LinearUnit Meters = new LinearUnit("m", 1);

        /// <summary>Largest first, so formatting picks the largest unit that gives a value of at least 1.</summary>
        internal static readonly LinearUnit[] All = { Meters, Millimeters, Micrometers, Nanometers };

        private LinearUnit(string symbol, double metersPerUnit)
        {
            Symbol = symbol;
            MetersPerUnit = metersPerUnit;
        }

        public string Symbol { get; }

        internal double MetersPerUnit { get; }
    }

    /// <summary>A length; the raw value is in meters. Empty is the length of nothing, and equals only itself.</summary>
    public class Length
    {
        public static readonly Length Zero = new Length(0);
        public static readonly Length Empty = new Length(double.NaN);

        public Length(double rawValue)
        {
            RawValue = rawValue;
        }

        public Length(double value, LinearUnit unit) : this(value * unit.MetersPerUnit)
        {
        }

        public double RawValue { get; }

        public double GetValue(LinearUnit unit) => RawValue / unit.MetersPerUnit;

        /// <summary>The number in the largest unit that keeps it at least 1, then that unit: "1.5 µm".</summary>
        public string ToString(string format)
        {
            if (double.IsNaN(RawValue))
            {
                return string.Empty;
            }
            var magnitude = Math.Abs(RawValue);
            var unit = LinearUnit.All.FirstOrDefault(u => magnitude >= u.MetersPerUnit * (1 - 1e-12)) ?? LinearUnit.Nanometers;
            return GetValue(unit).ToString(format, CultureInfo.CurrentCulture) + " " + unit.Symbol;
        }

        public override string ToString() => ToString("0.####");

        /// <summary>
        /// Reads "2.5 µm" (or "2.5um"). True when both the number and the unit were read; a number alone sets value
        /// and leaves unit as it was; text that starts with no number sets value to NaN.
        /// </summary>
        public static bool ParseForValueAndUnit(string text, ref double value, ref LinearUnit unit)
        {
            text = (text ?? string.Empty).Trim();
            var split = 0;
            while (split < text.Length && !char.IsLetter(text[split]))
            {
                split++;
            }
            if (!double.TryParse(text.Substring(0, split).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                value = double.NaN;
                return false;
            }
            var symbol = text.Substring(split).Trim().Replace('u', 'µ').Replace('μ', 'µ');
            var found = LinearUnit.All.FirstOrDefault(u => u.Symbol == symbol);
            if (found == null)
            {
                return false;
            }
            unit = found;
            return true;
        }

        public override bool Equals(object obj) => obj is Length other && RawValue.Equals(other.RawValue);

        public override int GetHashCode() => RawValue.GetHashCode();

        public static bool operator ==(Length a, Length b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(Length a, Length b) => !(a == b);

        public static Length operator +(Length a, Length b) => new Length(a.RawValue + b.RawValue);

        public static Length operator -(Length a, Length b) => new Length(a.RawValue - b.RawValue);

        public static Length operator *(Length a, double factor) => new Length(a.RawValue * factor);

        public static Length operator *(double factor, Length a) => new Length(a.RawValue * factor);

        public static Length operator /(Length a, double divisor) => new Length(a.RawValue / divisor);

        public static double operator /(Length a, Length b) => a.RawValue / b.RawValue;

        // A comparison with a missing length is false, as with NaN.
        public static bool operator <(Length a, Length b) => !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.RawValue < b.RawValue;

        public static bool operator >(Length a, Length b) => b < a;

        public static bool operator <=(Length a, Length b) => !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.RawValue <= b.RawValue;

        public static bool operator >=(Length a, Length b) => b <= a;
    }

    /// <summary>A time unit; its factor converts a value in this unit to seconds.</summary>
    public sealed class TimeUnit
    {
        public static readonly TimeUnit MilliSeconds = new TimeUnit("ms", 1e-3);

        internal static readonly TimeUnit[] All = { new TimeUnit("s", 1), MilliSeconds, new TimeUnit("µs", 1e-6) };

        private TimeUnit(string symbol, double secondsPerUnit)
        {
            Symbol = symbol;
            SecondsPerUnit = secondsPerUnit;
        }

        public string Symbol { get; }

        internal double SecondsPerUnit { get; }
    }

    /// <summary>A dwell or exposure time, kept in seconds.</summary>
    public class Dwell
    {
        private readonly double seconds;

        public Dwell(double value, TimeUnit unit)
        {
            seconds = value * unit.SecondsPerUnit;
        }

        private Dwell(double seconds)
        {
            this.seconds = seconds;
        }

        /// <summary>Reads "1 ms", "0.5 s" or "20 µs".</summary>
        public Dwell(string text)
        {
            var parts = (text ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var unit = parts.Length == 2 ? TimeUnit.All.FirstOrDefault(u => u.Symbol == parts[1].Trim().Replace('u', 'µ')) : null;
            if (unit == null)
            {
                throw new FormatException("Not a time: " + text);
            }
            seconds = double.Parse(parts[0], NumberStyles.Float, CultureInfo.CurrentCulture) * unit.SecondsPerUnit;
        }

        public double GetValue(TimeUnit unit) => seconds / unit.SecondsPerUnit;

        public override string ToString() => GetValue(TimeUnit.MilliSeconds).ToString("0.###", CultureInfo.CurrentCulture) + " ms";

        public override bool Equals(object obj) => obj is Dwell other && seconds.Equals(other.seconds);

        public override int GetHashCode() => seconds.GetHashCode();

        public static bool operator ==(Dwell a, Dwell b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(Dwell a, Dwell b) => !(a == b);

        public static Dwell operator +(Dwell a, Dwell b) => new Dwell(a.seconds + b.seconds);

        public static Dwell operator -(Dwell a, Dwell b) => new Dwell(a.seconds - b.seconds);

        public static bool operator <(Dwell a, Dwell b) => !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.seconds < b.seconds;

        public static bool operator >(Dwell a, Dwell b) => b < a;
    }

    /// <summary>A percentage: new Percentage(80) is 80 %.</summary>
    public class Percentage
    {
        public Percentage(double percent)
        {
            Value = percent;
        }

        /// <summary>Reads "80%" or "80 %".</summary>
        public Percentage(string text)
            : this(double.Parse((text ?? string.Empty).Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.CurrentCulture))
        {
        }

        public double Value { get; }

        public override string ToString() => Value.ToString("0.##", CultureInfo.CurrentCulture) + "%";

        public override bool Equals(object obj) => obj is Percentage other && Value.Equals(other.Value);

        public override int GetHashCode() => Value.GetHashCode();

        public static bool operator ==(Percentage a, Percentage b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(Percentage a, Percentage b) => !(a == b);

        public static Percentage operator +(Percentage a, Percentage b) => new Percentage(a.Value + b.Value);

        public static Percentage operator -(Percentage a, Percentage b) => new Percentage(a.Value - b.Value);

        public static bool operator <(Percentage a, Percentage b) => !ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.Value < b.Value;

        public static bool operator >(Percentage a, Percentage b) => b < a;
    }
}
