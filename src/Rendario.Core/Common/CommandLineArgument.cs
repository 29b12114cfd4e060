using System.Text;

namespace Rendario.Common
{
    /// <summary>
    /// Quotes one argument of a Windows command line so that the started process reads it back as
    /// one argument, with its spaces, quotes and trailing backslashes as they were.
    /// </summary>
    public static class CommandLineArgument
    {
        public static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return argument;
            }

            // Backslashes are literal except before a quote, where each one is doubled.
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
