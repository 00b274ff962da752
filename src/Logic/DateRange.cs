/*
 * Holds a start and end date and turns them into text two ways: DisplayText for people, shaped by
 * the DateStyle, and StringValue for saving.
 */
using Fast.Models.Enums;

namespace Fast.Logic
{
    public class DateRange
    {
        public DateOnly FromDate;
        public DateOnly ToDate;
        private readonly DateStyle dateStyle;

        private readonly string monthRangeDisplayFormat = "MMMM yyyy";
        private readonly string dateRangeDisplayFormat = "M/d/yyyy";
        private readonly string saveFormat = "yyyy/MM/dd";

        public DateRange(DateStyle dateStyle)
        {
            this.dateStyle = dateStyle;
        }

        public DateRange(DateStyle dateStyle, DateOnly fromDate, DateOnly toDate)
        {
            FromDate = fromDate;
            ToDate = toDate;
            this.dateStyle = dateStyle;

        }
        /// <summary>
        /// Throws for Unknown. A OneDate range with equal ends, or a MonthRange whose ends share a
        /// year and month, shows one date. Any other range shows both ends joined by "to", so a
        /// MonthRange over three months shows two month-year texts.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (dateStyle == DateStyle.Unknown)
                {
                    throw new("Cannot get display text for an \"Unknown\" date style.");
                }

                string r;
                string displayFormat = dateStyle == DateStyle.MonthRange ? monthRangeDisplayFormat : dateRangeDisplayFormat;

                if (dateStyle == DateStyle.OneDate && FromDate == ToDate)
                {
                    r = FromDate.ToString(displayFormat);
                }
                else if (dateStyle == DateStyle.MonthRange && (FromDate.Year == ToDate.Year && FromDate.Month == ToDate.Month))
                {
                    r = FromDate.ToString(displayFormat);
                }
                else
                {
                    r = $"{FromDate.ToString(displayFormat)} to {ToDate.ToString(displayFormat)}";
                }

                return r;
            }
        }

        /// <summary>
        /// Uses the year/month/day save format whatever the style. Equal ends give one date, and
        /// other ranges give two dates joined by a hyphen.
        /// </summary>
        public string StringValue
        {
            get
            {
                string r = FromDate == ToDate ? FromDate.ToString(saveFormat) : $"{FromDate.ToString(saveFormat)}-{ToDate.ToString(saveFormat)}";

                return r;
            }

        }
    }
}
