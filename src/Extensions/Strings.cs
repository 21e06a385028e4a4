/*
 * Thin extensions that let string.Format and string.IsNullOrWhiteSpace be called on the string
 * itself.
 */
namespace MilaLia.Core.Extensions
{
    public static class Strings
    {
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static bool NullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
