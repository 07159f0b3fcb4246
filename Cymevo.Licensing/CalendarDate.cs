using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Cymevo.Licensing
{
    /// <summary>
    /// A day without a time or zone, written "yyyy-MM-dd". default is 0001-01-01.
    /// </summary>
    public readonly struct CalendarDate
    {
        private const string Format = "yyyy-MM-dd";

        private readonly DateOnly _date;

        public CalendarDate(int year, int month, int day)
        {
            _date = new DateOnly(year, month, day);
        }

        private CalendarDate(DateOnly date)
        {
            _date = date;
        }

        /// <summary>Throws FormatException where TryParse returns false.</summary>
        public static CalendarDate Parse(string text)
        {
            if (!TryParse(text, out CalendarDate date))
            {
                throw new FormatException("Not a date in the form yyyy-MM-dd.");
            }
            return date;
        }

        /// <summary>
        /// Exactly ten characters: four-digit year, two-digit month and day, of a real day.
        /// null and anything else return false.
        /// </summary>
        public static bool TryParse([NotNullWhen(true)] string? text, out CalendarDate date)
        {
            date = default;
            if (text == null || text.Length != 10 ||
                !DateOnly.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly parsed))
            {
                return false;
            }
            date = new CalendarDate(parsed);
            return true;
        }

        public static bool operator <(CalendarDate left, CalendarDate right) => left._date < right._date;

        public static bool operator >(CalendarDate left, CalendarDate right) => left._date > right._date;

        public static bool operator <=(CalendarDate left, CalendarDate right) => left._date <= right._date;

        public static bool operator >=(CalendarDate left, CalendarDate right) => left._date >= right._date;

        public override string ToString()
        {
            return _date.ToString(Format, CultureInfo.InvariantCulture);
        }
    }
}
