/*
 * Console output helpers. WriteLine(text) writes the line break before the text, so the cursor
 * stays at the end of the text. WriteWarning frames its lines between two rows of dashes as long
 * as the longest line.
 */
using System.Text;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    internal static class Terminal
    {
        internal static void WriteLine(string text)
        {
            System.Console.WriteLine();
            System.Console.Write(text);
        }

        internal static void WriteLine()
        {
            System.Console.WriteLine();
        }

        internal static void WriteWarning(params string[] text)
        {
            // At least one line is required: with none, FindIndexOfLongestLine returns 0 and
            // reading text[0] throws.
            var linesWithWarningSplitter = GenerateSplitter(text);
            System.Console.WriteLine();
            System.Console.WriteLine();
            System.Console.WriteLine(linesWithWarningSplitter);
            foreach (var line in text)
            {
                System.Console.WriteLine(line);
            }
            System.Console.WriteLine(linesWithWarningSplitter);
            System.Console.WriteLine();
        }

        private static string GenerateSplitter(params string[] text)
        {
            var longestStringIndex = FindIndexOfLongestLine(text);
            var splitter = new StringBuilder();
            // Lines "abc" and "hello" give "-----", five dashes for the five-character line.
            for (int i = 0; i < text[longestStringIndex].Length; i++)
            {
                splitter.Append('-');
            }
            return splitter.ToString();
        }

        private static int FindIndexOfLongestLine(string[] text)
        {
            int longestStringIndex = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // The strict comparison keeps the first of equally long lines. The dash count is
                // the same either way.
                if (text[i].Length > text[longestStringIndex].Length)
                {
                    longestStringIndex = i;
                }
            }
            return longestStringIndex;
        }
    }
}
