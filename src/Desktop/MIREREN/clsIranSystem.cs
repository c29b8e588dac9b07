/*
 * Turns Unicode Persian text into Iran System codes, each written as a two-digit hex string.
 * get_Unicode_To_IranSystem walks the text from its last character to its first and puts a "20"
 * code at each end. For each character it asks getCode for a code. getCode uses joinsForward to
 * choose a letter's contextual form from the table. It maps digits to 80–89, handles three
 * punctuation marks and keeps printable ASCII as it is. Anything else becomes "3F".
 */
using System.Collections.Generic;

namespace MIREREN
{
    public class clsIranSystem
    {
        // Iran System codes of each letter: one code, or its isolated, final, initial and medial forms.
        private static readonly Dictionary<char, string> letters = new Dictionary<char, string>
        {
            { 'ا', "90919091" }, { 'آ', "8D" }, { 'ب', "92929393" }, { 'پ', "94949595" },
            { 'ت', "96969797" }, { 'ث', "98989999" }, { 'ج', "9A9A9B9B" }, { 'چ', "9C9C9D9D" },
            { 'ح', "9E9E9F9F" }, { 'خ', "A0A0A1A1" }, { 'د', "A2" }, { 'ذ', "A3" },
            { 'ر', "A4" }, { 'ز', "A5" }, { 'ژ', "A6" }, { 'س', "A7A7A8A8" },
            { 'ش', "A9A9AAAA" }, { 'ص', "ABABACAC" }, { 'ض', "ADADAEAE" }, { 'ط', "AF" },
            { 'ظ', "E0" }, { 'ع', "E1E2E4E3" }, { 'غ', "E5E6E8E7" }, { 'ف', "E9E9EAEA" },
            { 'ق', "EBEBECEC" }, { 'ک', "EDEDEEEE" }, { 'ك', "EDEDEEEE" }, { 'گ', "EFEFF0F0" },
            { 'ل', "F1F1F3F3" }, { 'م', "F4F4F5F5" }, { 'ن', "F6F6F7F7" }, { 'و', "F8" },
            { 'ه', "F9F9FBFA" }, { 'ی', "FDFCFEFE" }, { 'ي', "FDFCFEFE" }, { 'ى', "FDFCFEFE" },
            { 'ئ', "8E" }, { 'ء', "8F" }
        };

        /// <summary>
        /// These letters never join the letter that follows them, so joinsForward returns false for
        /// them.
        /// </summary>
        private const string notJoiningForward = "اآدذرزژوء";

        public List<string> get_Unicode_To_IranSystem(string text)
        {
            List<string> codes = new List<string>();
            codes.Add("20");
            // Walking backwards reverses the order, so "ab" yields "20", "62", "61", "20".
            for (int i = text.Length - 1; i >= 0; i--)
            {
                codes.Add(getCode(text, i));
            }
            codes.Add("20");
            return codes;
        }

        private bool joinsForward(char c)
        {
            return letters.ContainsKey(c) && notJoiningForward.IndexOf(c) < 0;
        }

        private string getCode(string text, int i)
        {
            char c = text[i];
            string forms;
            if (letters.TryGetValue(c, out forms))
            {
                // A two-character entry has a single form that is used whatever the neighbours
                // are.
                if (forms.Length == 2)
                {
                    return forms;
                }
                // A letter is joined before only when the previous character is a table letter
                // that joins forward.
                bool joinedBefore = i > 0 && joinsForward(text[i - 1]);
                bool joinedAfter = joinsForward(c) && i + 1 < text.Length && letters.ContainsKey(text[i + 1]);
                // The form index is 0 for isolated, 1 for final, 2 for initial and 3 for medial.
                // In "بب", the first letter gets form 2, the substring at offset 4. The last
                // letter has no next character, so it gets form 1.
                int form = joinedBefore ? (joinedAfter ? 3 : 1) : (joinedAfter ? 2 : 0);
                return forms.Substring(form * 2, 2);
            }
            if (c >= '۰' && c <= '۹')
            {
                // The digit '۳' gives 0x80 + 3 = 0x83, which is written as "83".
                return (0x80 + c - '۰').ToString("X2");
            }
            if (c >= '٠' && c <= '٩')
            {
                return (0x80 + c - '٠').ToString("X2");
            }
            switch (c)
            {
                case '،': return "8A";
                case 'ـ': return "8B";
                case '؟': return "8C";
            }
            // Characters from space through tilde keep their own code, so 'A' gives "41".
            if (c >= ' ' && c <= '~')
            {
                return ((int)c).ToString("X2");
            }
            return "3F";
        }
    }
}
