// Stand-in for the maker's base libraries Rendario.Applications.Perseus.Base.*: the instrument-side
// length and stage position, generic event arguments, limits, the conversions to Rendario.Types and
// the configuration provider's interface.
using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length as the instrument reports it, in meters.</summary>
    public struct Length
    {
        private Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters);
    }

    /// <summary>A stage position.</summary>
    public struct Position
    {
        public Position(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }

        public Length Y { get; }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }

    public class Limits<T>
    {
        public T Min { get; set; }

        public T Max { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    using Rendario.Types;

    public static class TypeConversions
    {
        public static Length ToRendarioType(this Base.Types.Length length) => new Length(length.Meters, LinearUnit.Meters);

        public static Base.Types.Length ToBase(this Length length) => Base.Types.Length.FromMeters(length.GetValue(LinearUnit.Meters));

        /// <summary>A fraction (0.1) as a percentage (10 %).</summary>
        public static Percentage ToRendarioPercentage(this double fraction) => new Percentage(fraction * 100);

        /// <summary>A percentage (10 %) as a fraction (0.1).</summary>
        public static double ToDouble(this Percentage percentage) => percentage.Value / 100;
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>The host's configuration store; the plug-in only keeps a reference to it.</summary>
    public interface IConfigurationProvider
    {
    }
}
