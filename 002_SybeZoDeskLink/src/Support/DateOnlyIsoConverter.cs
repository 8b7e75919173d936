/*
 * Reads and writes JSON dates in the ISO yyyy-MM-dd form, without time.
 */
using Newtonsoft.Json.Converters;

namespace SybeZo.DeskLink.Support
{
    public class DateOnlyIsoConverter : IsoDateTimeConverter
    {
        public DateOnlyIsoConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }
}
