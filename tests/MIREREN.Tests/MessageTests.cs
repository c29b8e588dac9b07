/*
 * Tests how clsMessage builds requests and parses replies without a terminal. Mode 1 uses the
 * class-style crequest and cresponse; mode 0 uses the request and response structs. Reply
 * assembles an answer byte by byte. Several tests seed or read the stan stored in the registry,
 * which ParseMessage moves on. For that reason tests in the assembly run one at a time.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using MIREREN;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIREREN.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// This registry value holds the next stan, so seeding it fixes the stan that goes into a
        /// request.
        /// </summary>
        internal const string keyName = "HKEY_CURRENT_USER\\PCPOS_Settings";

        internal static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        internal static clsMessage Request(clsMessage.MsgType msgTyp, string amount, string printStr = null)
        {
            // The time-window refusal is switched off so these requests are never turned away.
            clsMessage message = new clsMessage { ShouldPreventTransaction = false };
            message.crequest.msgTyp = msgTyp;
            message.crequest.terminalID = "12345678";
            message.crequest.amount = amount;
            message.crequest.printStr = printStr;
            return message;
        }

        [Fact]
        public void SaleBufferHoldsTheFieldsAndTheMac()
        {
            Registry.SetValue(keyName, "stan", "000001");

            byte[] buffer = Request(clsMessage.MsgType.Sale, "150000").CreateMessageBuf(1);

            // The layout is the bank name (12 bytes), type 0200 at 12, the terminal id at 16, the
            // amount zero-padded to 12 digits at 24 and the stan at 36. Next come 24 spaces when
            // there is no print text, a two-byte BCD length of zero for the additional data and
            // the 8-byte MAC: 76 bytes in all.
            byte[] expected = Ascii("TEJARAT_BANK0200" + "12345678" + "000000150000" + "000001" + new string(' ', 24))
                .Concat(new byte[] { 0, 0, 0xc7, 0x5d, 0xc8, 0x1e, 0x98, 0xc7, 0x9e, 0x6a }).ToArray();
            Assert.Equal(expected, buffer);
        }

        [Fact]
        public void SaleBufferCarriesThePrintTextInIranSystem()
        {
            byte[] buffer = Request(clsMessage.MsgType.Sale, "150000", "سلام").CreateMessageBuf(1);

            // With print text, bytes 42 to 44 hold its length as three ASCII digits, and four
            // letters take one 24-byte block.
            Assert.Equal("024", Encoding.ASCII.GetString(buffer, 42, 3));
            // The encoded letters are right-aligned behind 20 spaces.
            byte[] expected = Enumerable.Repeat((byte)0x20, 20).Concat(new byte[] { 0xF4, 0x91, 0xF3, 0xA8 }).ToArray();
            Assert.Equal(expected, buffer.Skip(45).Take(24).ToArray());
        }

        [Fact]
        public void ShortBillIdsAndZeroSaleGiveAnEmptyBuffer()
        {
            clsMessage message = new clsMessage();
            // This goes through the struct path with a five-digit bill id and a seven-digit
            // payment id. CreateMessageBuf builds nothing for it, while the ten- and eight-digit
            // ids in TerminalTests are sent.
            message.request = new clsMessage.request_s { msgTyp = clsMessage.MsgType.BillPayment, terminalID = "12345678", amount = "1000", billID = "12345", paymentID = "1234567" };
            Assert.Empty(message.CreateMessageBuf(0));

            Assert.Empty(Request(clsMessage.MsgType.Sale, "0").CreateMessageBuf(1));
        }

        private static byte[] Reply(string msgType, string switchCode)
        {
            // Each tag is one tag byte and a two-byte BCD length. Tag 1 holds the version (00 05 =
            // 5 bytes). Tag 2 holds 13 bytes (00 13), from which Percent reads "10". Tag 3 holds
            // Iran System text that becomes TextStr.
            byte[] tags = new byte[] { 0x01, 0x00, 0x05 }.Concat(Ascii("1.0.0"))
                .Concat(new byte[] { 0x02, 0x00, 0x13, 0, 0, 0, 0x15, 0, 0, 0, 0, 0, 0x01, 0x50, 0, 1 })
                .Concat(new byte[] { 0x03, 0x00, 0x04, 0xF4, 0x91, 0xF3, 0xA8 }).ToArray();
            // ParseMessage expects one byte ahead of the bank name. Then come type, application
            // code, switch code, terminal, amount, stan, the 19-character PAN, time, Persian date,
            // the 12-digit trace number and the approval code. After these are an empty BCD-length
            // field, the serial, the tags and eight final bytes.
            return new byte[] { 0 }
                .Concat(Ascii("TEJARAT_BANK" + msgType + "00" + switchCode + "12345678" + "000000150000" + "000041"
                    + "603799******1234   " + "101010" + "14050920" + "000000123456" + "654321"))
                .Concat(new byte[] { 0, 0 }).Concat(Ascii("POS000000001")).Concat(tags).Concat(new byte[8]).ToArray();
        }

        [Fact]
        public void ParseFillsTheResponsesAndMovesTheStanOn()
        {
            // Each successful parse moves the stored stan on by one: 000041 becomes 000042 here
            // and 000043 after the struct-path parse.
            Registry.SetValue(keyName, "stan", "000041");
            clsMessage message = new clsMessage();

            Assert.Equal(0, message.ParseMessage(Reply("0200", "00"), 1));
            clsresponses cresponse = message.cresponse;
            // Fields are copied as text with their padding, such as the three trailing spaces of
            // the PAN.
            Assert.Equal(new[] { "00", "00", "12345678", "000000150000", "000041", "603799******1234   ", "000000123456", "654321", "POS000000001", "1.0.0", "10", "سلام" },
                new[] { cresponse.AppResponseCode, cresponse.SwitchResponseCode, cresponse.TerminalID, cresponse.Amount, cresponse.STAN, cresponse.PAN, cresponse.SystemTraceNumber, cresponse.ApprovalCode, cresponse.POSSerialNo, cresponse.POSAppVersion, cresponse.Percent, cresponse.TextStr });
            Assert.Equal("000042", Registry.GetValue(keyName, "stan", null));

            Assert.Equal(0, message.ParseMessage(Reply("0200", "00"), 0));
            clsMessage.response_s response = message.response;
            Assert.Equal(new[] { "00", "000000150000", "14050920", "101010", "POS000000001", "1.0.0", "10", "سلام" },
                new[] { response.AppResponseCode, response.Amount, response.Datee, response.Timee, response.POSSerialNo, response.POSAppVersion, response.Percent, response.TextStr });
            Assert.Equal("000043", Registry.GetValue(keyName, "stan", null));
        }

        [Fact]
        public void ApprovalThatTheSwitchDeclinedBecomes98()
        {
            clsMessage message = new clsMessage();

            // The application code is 00 but the switch code is 55.
            Assert.Equal(0, message.ParseMessage(Reply("0200", "55"), 1));

            // That pair is reported as 98.
            Assert.Equal("98", message.cresponse.AppResponseCode);
        }

        [Fact]
        public void UnknownTypeAndShortBufferGiveMinusOne()
        {
            clsMessage message = new clsMessage();

            // ParseMessage does not handle type 0999, and an 8-byte buffer cannot hold the header.
            Assert.Equal(-1, message.ParseMessage(Reply("0999", "00"), 1));
            Assert.Equal(-1, message.ParseMessage(new byte[8], 1));
        }

        [Fact]
        public void SaleInsideThePreventionWindowIsRefused()
        {
            clsMessage message = Request(clsMessage.MsgType.Sale, "150000");
            message.ShouldPreventTransaction = true;
            // The window runs from one minute ago to one minute ahead, so the current time falls
            // inside it.
            message.PreventTransactionStartTime = DateTime.Now.TimeOfDay - TimeSpan.FromMinutes(1);
            message.PreventTransactionEndTime = DateTime.Now.TimeOfDay + TimeSpan.FromMinutes(1);

            // SendMessage returns 57 and fills cresponse itself: application code 51, switch code
            // 57, the amount padded to 12 digits, today's Persian date and an HHmmss time.
            Assert.Equal(57, message.SendMessage(1));

            clsresponses cresponse = message.cresponse;
            Assert.Equal(new[] { "51", "57", "000000150000", Infrastructure.Utility.GetPersianDateString() },
                new[] { cresponse.AppResponseCode, cresponse.SwitchResponseCode, cresponse.Amount, cresponse.Datee });
            Assert.Matches("^14[0-9]{6}$", cresponse.Datee);
            Assert.Matches("^[0-2][0-9][0-5][0-9][0-5][0-9]$", cresponse.Timee);
        }
    }
}
