/*
 * Wraps one focus step length with a unique id and a display title for selection lists. The
 * constructor formats the step with up to four decimals, then parses that text back to learn its
 * unit, which becomes the fallback unit. A null step gets an empty title and keeps the micrometer
 * default.
 */
using System;
using System.Globalization;

using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels
{
    public class LaFocusStepSize
    {
        /// <summary>
        /// Unit given to a parsed number that carries none of its own; the constructor replaces it
        /// with whatever unit its parse returns.
        /// </summary>
        private LinearUnit lastUsedUnit = LinearUnit.Micrometers;
        
        public LaFocusStepSize(Length step)
        {
            Guid = Guid.NewGuid();
            Step = step;

            if (step == null)
            {
                Title = string.Empty;
                return;
            }

            var title = step.ToString("0.####");
            lastUsedUnit = Parse(title).Item2;
            Title = title;
        }

        public Guid Guid { get; private set; }

        public Length Step { get; private set; }

        public string Title { get; private set; }

        private Tuple<Length, LinearUnit> Parse(string value)
        {
            LinearUnit unit = null;
            Length length = null;
            double uvalue = 0;

            try
            {
                // Group separators become decimal separators, so with ',' for groups and '.' for
                // decimals the text "1,5" is parsed as "1.5".
                value = value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                if (Length.ParseForValueAndUnit(value, ref uvalue, ref unit))
                {
                    length = new Length(uvalue, unit);
                }

                // A number parsed without a unit takes lastUsedUnit; a FormatException returns the
                // pair as built so far, possibly both null.
                if (unit == null && !double.IsNaN(uvalue))
                {
                    unit = lastUsedUnit;
                    length = new Length(uvalue, unit);
                }
            }
            catch (FormatException)
            {
            }

            return new Tuple<Length, LinearUnit>(length, unit);
        }
    }
}
