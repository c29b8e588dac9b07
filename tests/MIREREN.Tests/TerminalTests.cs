using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using MIREREN;
using Stubs;
using Xunit;

namespace MIREREN.Tests
{
    // The Ethernet jobs, run against the card terminal's stand-in as the shop's software calls them.
    public class TerminalTests : IDisposable
    {
        /// <summary>
        /// The reply brings this text back padded, so the asserts trim it.
        /// </summary>
        private const string text = "خرید 1500 ریال";
        private readonly StringWriter log = new StringWriter();
        private readonly PosTerminal terminal;

        public TerminalTests()
        {
            terminal = new PosTerminal(0, 1000000, TextWriter.Synchronized(log));
            terminal.Start();
            // The instance is discarded; its setters store ConnType 1, the address and the port
            // for every later clsCommunication and clsMessage.
            new clsCommunication { ConnType = 1, IPAddress = "127.0.0.1", IPPort = terminal.Port };
            Registry.SetValue(MessageTests.keyName, "stan", "000100");
        }

        public void Dispose()
        {
            terminal.Stop();
        }

        private static object Stan()
        {
            return Registry.GetValue(MessageTests.keyName, "stan", null);
        }

        // A terminal that takes one request, writes the given parts of an answer a moment apart, then stays silent.
        private static void Peer(params string[] parts)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[1024], 0, 1024);
                    foreach (string part in parts)
                    {
                        client.GetStream().Write(MessageTests.Ascii(part), 0, part.Length);
                        Thread.Sleep(200);
                    }
                    // Holding the connection open without sending more leaves the client's own
                    // timeout to decide.
                    Thread.Sleep(3000);
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            new clsCommunication { IPPort = ((IPEndPoint)listener.LocalEndpoint).Port };
        }

        // A sale that gives up on the terminal after a second.
        private static int SaleAnsweredBy(params string[] parts)
        {
            Peer(parts);
            clsMessage message = MessageTests.Request(clsMessage.MsgType.Sale, "150000");
            // With CancelTimeout 1, a silent peer ends the sale well within the five-second Wait,
            // which fails the test if SendMessage never returns.
            message.CancelTimeout = 1;
            Task<int> sale = Task.Run(() => message.SendMessage(1));
            Assert.True(sale.Wait(5000));
            return sale.Result;
        }

        private static clsMessage StructRequest(clsMessage.MsgType msgTyp, string amount)
        {
            clsMessage message = new clsMessage { ShouldPreventTransaction = false };
            message.request = new clsMessage.request_s { msgTyp = msgTyp, terminalID = "12345678", amount = amount, printStr = text };
            return message;
        }

        [Fact]
        public void SaleIsApprovedAndItsReceiptTextComesBack()
        {
            clsMessage message = MessageTests.Request(clsMessage.MsgType.Sale, "150000", text);

            Assert.Equal(0, message.SendMessage(1));

            clsresponses cresponse = message.cresponse;
            // STAN is the seeded 000100 echoed back, and TextStr is the print text returned in tag
            // 3.
            Assert.Equal(new[] { "00", "12345678", "000000150000", "000100", "POS000000001", "1.0.0", text },
                new[] { cresponse.SwitchResponseCode, cresponse.TerminalID, cresponse.Amount, cresponse.STAN, cresponse.POSSerialNo, cresponse.POSAppVersion, cresponse.TextStr.TrimEnd() });
            Assert.Equal("000101", Stan());

            // A peer that answers nothing gives 5.
            Assert.Equal(5, SaleAnsweredBy());
            // A framed reply has three ASCII length digits (020) and then 20 bytes. Here those
            // bytes carry type 0999, which gives -1.
            Assert.Equal(-1, SaleAnsweredBy("020TEJARAT_BANK09990000"));
            Assert.Equal(2, SaleAnsweredBy("013receive error"));
        }

        [Fact]
        public void SaleThroughTheStructFillsResponse()
        {
            clsMessage message = StructRequest(clsMessage.MsgType.Sale, "150000");

            Assert.Equal(0, message.SendMessage(0));

            clsMessage.response_s response = message.response;
            Assert.Equal(new[] { "00", "12345678", "000000150000", "000100", "POS000000001", text },
                new[] { response.AppResponseCode, response.TerminalID, response.Amount, response.STAN, response.POSSerialNo, response.TextStr.TrimEnd() });
        }

        [Fact]
        public void SaleOverTheBalanceIsDeclinedAndTheBalanceShowsTheApprovedOne()
        {
            // This leaves 850,000 on the card.
            Assert.Equal(0, MessageTests.Request(clsMessage.MsgType.Sale, "150000").SendMessage(1));

            Assert.Equal(51, MessageTests.Request(clsMessage.MsgType.Sale, "900000").SendMessage(1));
            Assert.Equal("000101", Stan());

            clsMessage inquiry = StructRequest(clsMessage.MsgType.BalanceInquiry, "0");
            Assert.Equal(0, inquiry.SendMessage(0));
            Assert.Equal("000000850000", inquiry.response.Amount);
        }

        [Fact]
        public void PaymentsAndStanRequestAreAnswered()
        {
            clsMessage bill = MessageTests.Request(clsMessage.MsgType.BillPayment, "20000");
            bill.crequest.billID = "1234567890";
            bill.crequest.paymentID = "12345678";
            // Ten- and eight-digit ids are accepted, and this request uses stan 000100.
            Assert.Equal(0, bill.SendMessage(1));
            Assert.Equal(Infrastructure.Utility.GetPersianDateString(), bill.cresponse.BillPaidDate);

            clsMessage special = MessageTests.Request(clsMessage.MsgType.SpecialPayment, "30000");
            special.crequest.spServiceID = "77";
            special.crequest.MultiAccData = "";
            Assert.Equal(0, special.SendMessage(1));
            Assert.Equal("77000101", special.cresponse.PaymentCode);

            clsMessage withId = MessageTests.Request(clsMessage.MsgType.SpecialPaymentWithID, "40000");
            withId.crequest.spServiceID = "88";
            Assert.Equal(0, withId.SendMessage(1));

            Assert.Equal(0, MessageTests.Request(clsMessage.MsgType.StanReq, "0").SendMessage(1));
            // The four approved requests used stans 000100 to 000103, so 000104 is next.
            Assert.Equal("000104", Stan());

            clsMessage multi = MessageTests.Request(clsMessage.MsgType.Sale, "50000");
            multi.crequest.MultiAccEnable = true;
            multi.crequest.MultiAccData = "ACC1:30000;ACC2:20000";
            Assert.Equal(0, multi.SendMessage(1));
            Assert.Equal("ACC1:30000;ACC2:20000", Encoding.ASCII.GetString(multi.MultiAccData));
        }

        [Fact]
        public void ZeroSaleIsNotSent()
        {
            Assert.Equal(-1, MessageTests.Request(clsMessage.MsgType.Sale, "0").SendMessage(1));
            // This switches the stored settings to serial; the next test's constructor sets
            // ConnType 1 again.
            new clsCommunication { ConnType = 0 };
            Assert.Equal(-1, MessageTests.Request(clsMessage.MsgType.Sale, "0").SendMessage(1));

            Assert.Empty(log.ToString());
        }

        [Fact]
        public void CancelReachesTheTerminalAndTheCommunicationGivesTheAnswersBody()
        {
            Assert.Equal(0, MessageTests.Request(clsMessage.MsgType.Sale, "150000").CancelMessage(1));

            clsCommunication com = new clsCommunication();
            // The same buffer is sent twice, and because the inquiry debits nothing both answers
            // agree.
            byte[] inquiry = MessageTests.Request(clsMessage.MsgType.BalanceInquiry, "0").CreateMessageBuf(1);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, com.ethernetSendMessage(inquiry));
                // The body comes without its three length digits: bank name, 0231, codes 00 00,
                // terminal, the untouched balance 000001000000 and then the start of the stan.
                string body = Encoding.ASCII.GetString(com.ethernetRecieveMessage());
                Assert.StartsWith("TEJARAT_BANK023100001234567800000100000000010", body);
            }
            Assert.Contains("0300 -> 00", log.ToString());

            // The answer arrives in two writes 200 ms apart. The com made before Peer stored its
            // port still reaches the peer.
            Peer("013rece", "ive error");
            Assert.Equal(0, com.ethernetSendMessage(inquiry));
            // The split body is joined again, and the returned array holds one zero byte after the
            // 13 characters.
            Assert.Equal("receive error\0", Encoding.ASCII.GetString(com.ethernetRecieveMessage()));
        }
    }
}
