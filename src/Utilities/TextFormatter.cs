/*
 * Breaks an error message into lines by splitting on spaces and starting a new line before each
 * word that begins with an uppercase letter and ends with a letter. For example, "Block FB1
 * failed. Check it" gets breaks before "Block" and "Check" but not before "FB1".
 */
using System;
using System.Text;

namespace TiaTool.Utilities
{
    public static class TextFormatter
    {
        public static string FormatErrorMessage(string message)
        {
            string[] words = message.Split(' ');
            StringBuilder formattedMessage = new StringBuilder();

            foreach (string word in words)
            {
                if (IsUppercaseWord(word))
                {
                    formattedMessage.Append("\n"); // Add a newline before the uppercase word
                }
                formattedMessage.Append($"{word} ");
            }

            return formattedMessage.ToString();
        }

        private static bool IsUppercaseWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return false;
            return char.IsLetter(word[0]) && char.IsUpper(word[0]) &&
                   char.IsLetter(word[word.Length - 1]);
        }
    }
}
