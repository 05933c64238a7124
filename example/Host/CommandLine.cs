/*
 * Splits one command line into words for the host's command dispatch. Blanks end a word unless
 * they are inside double quotes, and the quote characters themselves are dropped, so title app "a
 * b" gives title, app and a b.
 */
using System.Collections.Generic;
using System.Text;

namespace CyveTor.ExampleHost
{
    public static class CommandLine
    {
        /// <summary>The words of a command line: separated by blanks, where double quotes keep blanks in a word.</summary>
        public static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            var quoted = false;
            var inWord = false;
            foreach (var c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    // A quote counts as starting a word even with nothing after it, so "" alone
                    // yields one empty word rather than none.
                    inWord = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }
            if (inWord)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
