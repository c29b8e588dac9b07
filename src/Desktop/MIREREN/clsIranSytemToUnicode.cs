using System;

namespace MIREREN
{
    public class clsIranSytemToUnicode
    {
        // The character of each Iran System code from 80 to FF; '?' stands for the box-drawing codes.
        private const string codes =
            "۰۱۲۳۴۵۶۷۸۹،ـ؟آئء" +
            "ااببپپتتثثججچچحح" +
            "خخدذرزژسسششصصضضط" +
            "????????????????" +
            "????????????????" +
            "????????????????" +
            "ظععععغغغغففققککگ" +
            "گل?لممننوهههییی ";

        public string ConvertToUTF(byte[] buffer, int len)
        {
            char[] text = new char[len];
            for (int i = 0; i < len; i++)
            {
                byte b = buffer[len - 1 - i];
                text[i] = b < 0x80 ? (char)b : codes[b - 0x80];
            }

            // The text is now in logical order but for its runs of digits and Latin words, which read left to right.
            int start = 0;
            while (start < len)
            {
                int end = start + 1;
                if (char.IsDigit(text[start]))
                {
                    while (end < len && char.IsDigit(text[end]))
                    {
                        end += 1;
                    }
                }
                else if (isEnLetter(text[start]))
                {
                    for (int next = end; next < len && (isEnLetter(text[next]) || text[next] == ' '); next++)
                    {
                        if (isEnLetter(text[next]))
                        {
                            end = next + 1;
                        }
                    }
                }
                Array.Reverse(text, start, end - start);
                start = end;
            }
            return new string(text);
        }

        private bool isEnLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }
    }
}
