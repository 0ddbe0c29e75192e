/*
 * Extension parsers that read a string as an integer, long or boolean, where only 1 counts as
 * true.
 */
namespace GarvoNo.Sdk
{
    internal static class StringExtensions
    {
        public static bool BoolValue(this string val)
        {
            return int.Parse(val) == 1;
        }

        public static int IntValue(this string val)
        {
            return int.Parse(val);
        }

        public static long LongValue(this string val)
        {
            return long.Parse(val);
        }
    }
}
