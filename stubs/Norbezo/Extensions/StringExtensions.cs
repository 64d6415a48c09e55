// Stand-in for the maker's Norbezo library (not served): string extensions.
namespace Norbezo.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
