using System.Globalization;

namespace Cydemex.TalroZa.Server.Common
{
    public static class uCommonFunctions
    {
        /// <summary>
        /// True when the text reads as a number, written as SQL writes it.
        /// </summary>
        public static bool IsNumeric(string Value)
        {
            double d;
            return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }
    }
}
