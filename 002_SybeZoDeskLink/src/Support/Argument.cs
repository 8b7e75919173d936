/*
 * Wraps values containing a space in double quotes; others, including null and empty, pass
 * unchanged.
 */
namespace SybeZo.DeskLink.Support
{
    static class Argument
    {
        public static string Quote(string value)
        {
            if (string.IsNullOrEmpty(value) || !value.Contains(" "))
            {
                return value;
            }

            return $"\"{value}\"";
        }
    }
}
