/*
 * Checks the conversion between Unicode Persian text and Iran System bytes in both directions.
 * clsIranSystem gives hex byte strings in visual order with letters in their joined forms.
 * clsIranSytemToUnicode turns bytes back into logical text, including the print text that
 * clsMessage puts into a request.
 */
using System.Linq;
using MIREREN;
using Xunit;

namespace MIREREN.Tests
{
    public class IranSystemTests
    {
        [Fact]
        public void LettersTakeTheirIsolatedFinalInitialAndMedialForms()
        {
            // Each item is a two-digit hex string, and the encoded text is wrapped in a space byte
            // (20) at both ends.
            Assert.Equal(new[] { "20", "F4", "91", "F3", "A8", "20" }, new clsIranSystem().get_Unicode_To_IranSystem("سلام"));
        }

        [Fact]
        public void MixedTextIsEncodedReversedWithDigitsPunctuationAndUnknowns()
        {
            // The whole string comes out reversed, so "AB" appears as 42 41. The three ع get three
            // different bytes by their place in the word.
            Assert.Equal(new[] { "20", "3F", "8C", "85", "81", "20", "42", "41", "20", "E2", "E3", "E4", "20" },
                new clsIranSystem().get_Unicode_To_IranSystem("ععع AB ۱۵؟€"));
        }

        [Fact]
        public void BytesGoBackToLogicalOrderKeepingDigitsAndLatinWordsReadable()
        {
            byte[] bytes = { 0x20, 0x41, 0x42, 0x20, 0x43, 0x20, 0x31, 0x32, 0x20, 0xE2, 0xE3, 0xE4, 0xB0, 0xFF };

            // Runs of Latin text and digits keep their left-to-right order ("AB C", "12") while
            // the rest is reversed back.
            Assert.Equal(" ?ععع 12 AB C ", new clsIranSytemToUnicode().ConvertToUTF(bytes, bytes.Length));
        }

        [Fact]
        public void PrintTextComesBackFromTheBytesOfTheMessage()
        {
            string text = "خرید 1500 ریال از فروشگاه ABC";
            byte[] buffer = MessageTests.Request(clsMessage.MsgType.Sale, "150000", text).CreateMessageBuf(1);

            // The print text starts at byte 45 of the request, and this 29-character text fills 48
            // bytes.
            string printed = new clsIranSytemToUnicode().ConvertToUTF(buffer.Skip(45).ToArray(), 48);

            Assert.Equal(text.PadRight(48), printed);
        }
    }
}
