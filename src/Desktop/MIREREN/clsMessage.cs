/*
 * Builds, sends and decodes the fixed-layout frames exchanged with a card-payment terminal over a
 * serial/USB port or TCP. withClass 0 works on the request/response structs, and any other value
 * works on the crequest/cresponse objects. CreateMessage lays a request into a byte buffer through
 * the shared bufApp cursor bufferLen, appends an 8-byte MAC and keeps the frame in bufOrg for
 * SendMessage. Serial replies collect in RecievedData through SrPort_DataReceived and
 * ReceiveMessage, while TCP replies are read inside ethernetSendMessage. Either parser fills the
 * response and sets the flags SendMessage waits on, and a reply coded "00" advances a trace number
 * kept in the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MIREREN
{
    /// <summary>
    /// Registered for COM with the same three GUIDs held in ClassId, InterfaceId and EventsId, so a
    /// change to one must be made in both places. With ClassInterfaceType.None, COM clients reach
    /// the class only through IClsMessage. Public members left out of that interface, such as
    /// AsciiEncode and ethernetSendMessage, can be called only from .NET.
    /// </summary>
    [Guid("3dd0c242-2a69-43f3-97db-b0a5610a05f3"), ClassInterface(ClassInterfaceType.None), Microsoft.VisualBasic.ComClass("3dd0c242-2a69-43f3-97db-b0a5610a05f3", "882d860d-365b-4949-98d5-22eb325199ff", "30ad70d6-a661-4339-a5f7-5d578708a0c1")]
    public class clsMessage : clsMessage.IClsMessage
    {
        /// <summary>
        /// Dispatch interface for late-bound COM callers. Each member is looked up by its DispId,
        /// so existing ids must not change and a new member needs an unused id. Property accessors
        /// repeat the id of their property.
        /// </summary>
        [Guid("882d860d-365b-4949-98d5-22eb325199ff")]
        [ComVisible(true)]
        public interface IClsMessage
        {
            [DispId(1)]
            byte[] MultiAccData
            {
                [DispId(1)]
                get;
            }
            [DispId(2)]
            int IsRecievingData
            {
                [DispId(2)]
                get;
                [DispId(2)]
                set;
            }
            [DispId(3)]
            bool MACActive
            {
                [DispId(3)]
                get;
                [DispId(3)]
                set;
            }
            [DispId(4)]
            clsMessage.request_s request
            {
                [DispId(4)]
                get;
                [DispId(4)]
                set;
            }
            [DispId(5)]
            clsMessage.response_s response
            {
                [DispId(5)]
                get;
            }
            [DispId(6)]
            clsrequests crequest
            {
                [DispId(6)]
                get;
                [DispId(6)]
                set;
            }
            [DispId(7)]
            clsresponses cresponse
            {
                [DispId(7)]
                get;
            }
            [DispId(8)]
            int RetResponse
            {
                [DispId(8)]
                get;
                [DispId(8)]
                set;
            }
            [DispId(9)]
            CallBackThread getThread
            {
                [DispId(9)]
                get;
                [DispId(9)]
                set;
            }
            /// <summary>
            /// Every method here that takes withClass chooses its data by it: 0 selects the
            /// request/response structs, and any other value selects the crequest/cresponse
            /// objects.
            /// </summary>
            [DispId(10)]
            string bcd2str(byte[] buf);
            [DispId(11)]
            byte[] CreateMessageBuf(int withClass);
            [DispId(12)]
            void memcpy(byte[] desArray, byte[] srcArray, int srcArrayPos, int length);
            [DispId(13)]
            int ParseMessage(byte[] buffer, int withClass);
            [DispId(14)]
            int SendMessage(int withClass);
            [DispId(15)]
            int CancelMessage(int withClass);
            [DispId(16)]
            int ReceiveMessage(int withClass);
            [DispId(17)]
            int CancelTimeout
            {
                [DispId(17)]
                get;
                [DispId(17)]
                set;
            }
            /// <summary>
            /// These three nullable members are read only by PreventTransaction. A null flag, or a
            /// null start or end time, switches the send-time block off.
            /// </summary>
            [DispId(18)]
            bool? ShouldPreventTransaction { get; set; }
            [DispId(19)]
            TimeSpan? PreventTransactionEndTime { get; set; }
            [DispId(20)]
            TimeSpan? PreventTransactionStartTime { get; set; }
        }

        public const string ClassId = "3dd0c242-2a69-43f3-97db-b0a5610a05f3";
        public const string InterfaceId = "882d860d-365b-4949-98d5-22eb325199ff";
        public const string EventsId = "30ad70d6-a661-4339-a5f7-5d578708a0c1";

        public bool? ShouldPreventTransaction { get; set; }

        public TimeSpan? PreventTransactionEndTime { get; set; }

        public TimeSpan? PreventTransactionStartTime { get; set; }

        /// <summary>
        /// The numeric values are never sent. CreateMessage writes a four-character type code for
        /// each member (0200 for Sale, 0100 for ACK, and so on), and ParseMessage maps the same
        /// codes back, returning -1 for a code not in its list.
        /// </summary>
        public enum MsgType : int
        {
            Sale = 0,
            BalanceInquiry = 1,
            BillPayment = 2,
            SpecialPayment = 3,
            SpecialPaymentWithID = 4,
            StanReq = 5,
            Cancelation = 6,
            ACK = 7
        }

        /// <summary>
        /// Request data for withClass 0, with every string written as ASCII. While a message is
        /// built, terminalID and amount are left-padded with '0' to 8 and 12 characters, and the
        /// builders write the padded and encoded values back here. billID and paymentID are read
        /// only for BillPayment, spServiceID only for the two special payment types, and the
        /// MultiAcc fields for SpecialPayment and Sale.
        /// </summary>
        public struct request_s
        {
            public MsgType msgTyp;
            public string terminalID;
            public string amount;
            public string printStr;
            public string billID;
            public string paymentID;
            public string spServiceID;
            public string spPaymentID;
            public string spAccountNo;
            public string spAmount;
            public int bankId;
            public bool MultiAccEnable;
            public string MultiAccData;
            public bool MultiAccTableVer;
            public string MultiAccTableVerData;
            public bool POSSerialEnable;
            public string POSSerialData;
        }

        /// <summary>
        /// Reply data for withClass 0, filled by ParseMessage or EthernetParseMessage from
        /// fixed-width ASCII slices of the frame. oldResponse is true when byte 0 of the frame is
        /// 1. An ACK or Cancelation reply sets only the name, the type and the two response codes,
        /// so every other field keeps the value from the previous reply.
        /// </summary>
        public struct response_s
        {
            public string BankingAppName;
            public MsgType msgTyp;
            public string AppResponseCode;
            public string SwitchResponseCode;
            public string TerminalID;
            public string Amount;
            public string STAN;
            public string PAN;
            public string Timee;
            public string Datee;
            public string SystemTraceNumber;
            public string ApprovalCode;
            public string BillPaidDate;
            public bool oldResponse;
            public string PaymentCode;
            public string POSSerialNo;
            public string AmountDiscounted;
            public string DiscountAmount;
            public string Percent;
            public string IrSysTextStr;
            public string TextStr;
            public string POSAppVersion;
        }

        /// <summary>
        /// Outcome of the current send, shared by SendMessage, the serial event handler and
        /// ethernetSendMessage. 1000 means nothing recorded yet, -1 and -2 are build or transport
        /// failures, 2 is a "receive error" reply, 5 is a timeout and 0 is a parsed TCP reply.
        /// SendMessage finally replaces it with a numeric response code unless it is 5.
        /// </summary>
        private int sendResult = 1000;
        /// <summary>
        /// The trace number is stored as the value "stan" under this key in the current user's
        /// registry hive. getStan and incrStan are its only reader and writer here.
        /// </summary>
        private const string userRoot = "HKEY_CURRENT_USER";
        private const string subkey = "PCPOS_Settings";
        private const string keyName = userRoot + @"\" + subkey;

        /// <summary>
        /// Holds the connection type, the serial port and the TCP address and port that every send
        /// uses.
        /// </summary>
        private clsCommunication com;
        /// <summary>
        /// Last frame built by CreateMessage or CreateMessageBuf, exactly bufferLen bytes long.
        /// CancelMessage rebuilds it, so after a timeout it holds the cancel frame rather than the
        /// original request.
        /// </summary>
        private byte[] bufOrg;
        private bool _MACActive;
        /// <summary>
        /// Multi-account bytes copied out of a Sale reply when the matching request has
        /// MultiAccEnable set. It stays null until such a reply is parsed and keeps its value
        /// across later replies that carry none.
        /// </summary>
        private byte[] addBuffer;
        /// <summary>
        /// State of reversing. status keeps at most one of these three true, naming the kind of
        /// character run being scanned: digits, ASCII letters, or anything else.
        /// </summary>
        private bool number;
        private bool En;
        private bool other;
        /// <summary>
        /// Start and end indexes of the digit run and the letter run that reversing is tracking.
        /// They are kept in fields between loop steps.
        /// </summary>
        private int number_pos_first;
        private int number_pos_last;
        private int En_pos_first;
        private int En_pos_last;
        private System.Threading.AutoResetEvent WaitEvents;
        private CallBackThread thrd;
        private int Recieving;
        private request_s _request;
        private response_s _response;
        private clsrequests _crequest;
        private clsresponses _cresponse;
        /// <summary>
        /// Length of the last built frame, set together with bufOrg.
        /// </summary>
        private int _messageLen;
        /// <summary>
        /// withClass of the last message built by CreateMessage. The serial handler and the TCP
        /// reader parse the reply with it, so the reply lands in the same struct or object the
        /// request came from.
        /// </summary>
        private int _wclass;
        private int _retResponse;
        /// <summary>
        /// Write cursor of bufApp and, once a frame is finished, its length. bufReset sets it to 0
        /// at the start of each build, generateMAC pads from it and com.send is given it as the
        /// byte count. A parse then overwrites it with the reply length minus 8.
        /// </summary>
        private int bufferLen;
        /// <summary>
        /// Serial reply bytes gathered across DataReceived events, with recievedLenght as the count
        /// filled so far. Both are reset after a successful parse.
        /// </summary>
        private byte[] RecievedData;
        /// <summary>
        /// TimerTick and RecievedDataFlag are the two stop conditions of SendMessage's serial wait
        /// loop. The event handler sets them on the port's event thread while SendMessage polls
        /// them.
        /// </summary>
        private bool TimerTick;
        private bool RecievedDataFlag;
        /// <summary>
        /// Seconds that SendMessage and ethernetSendMessage wait for a reply.
        /// </summary>
        private int _cancelTimeout;
        private int recievedLenght;
        private byte[] TempData;
        /// <summary>
        /// During the blocked time window, PosPreventTransactionCode is written into cresponse as
        /// the app response code. SwitchPreventTransactionCode is written as the switch code and is
        /// also SendMessage's return value.
        /// </summary>
        private readonly int PosPreventTransactionCode;
        private readonly int SwitchPreventTransactionCode;

        /// <summary>
        /// Starts with the send-time block switched on from 23:45:00 to 23:59:59 local time, a new
        /// clsCommunication, and empty request and response objects. CancelTimeout starts at 0.
        /// </summary>
        public clsMessage()
        {
            En = false;
            other = false;
            number = false;
            number_pos_first = 0;
            number_pos_last = 0;
            En_pos_first = 0;
            En_pos_last = 0;
            Recieving = 0;
            _crequest = new clsrequests();
            _cresponse = new clsresponses();
            _messageLen = 0;
            bufferLen = 0;
            com = new clsCommunication();
            PosPreventTransactionCode = 51;
            SwitchPreventTransactionCode = 57;
            ShouldPreventTransaction = true;
            PreventTransactionStartTime = new TimeSpan(23, 45, 0);
            PreventTransactionEndTime = new TimeSpan(23, 59, 59);
        }

        /// <summary>
        /// In seconds. At 0, the serial wait in SendMessage times out on its first pass and sends a
        /// cancel, while ethernetSendMessage treats 0 or less as no limit at all.
        /// </summary>
        public int CancelTimeout
        {
            get { return _cancelTimeout; }
            set { _cancelTimeout = value; }
        }

        /// <summary>
        /// Runs on the serial port's event thread each time bytes arrive. It appends them to
        /// RecievedData and tries a parse after every chunk, so a reply split across several events
        /// is parsed once enough bytes have arrived.
        /// </summary>
        private void SrPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Allocated on first use with room for 4096 bytes. More bytes than that without a
                // successful parse make the append below throw, and the catch only logs it.
                if (RecievedData == null)
                {
                    RecievedData = new byte[4096];
                }

                // BytesToRead is sampled once. Bytes that arrive during the read are picked up by
                // the next event.
                int n = com.srPort.BytesToRead;
                byte[] recievedBytes = new byte[n];
                com.srPort.Read(recievedBytes, 0, n);

                // The whole chunk is compared, so the error text is recognised only when it
                // arrives alone in one read. Setting both flags and sendResult 2 ends
                // SendMessage's wait with that result.
                if (new UTF8Encoding().GetString(recievedBytes) == "receive error")
                {
                    RecievedDataFlag = true;
                    TimerTick = true;
                    sendResult = 2;
                    return;
                }

                for (int i = 0; i <= recievedBytes.Length - 1; i++)
                {
                    RecievedData[recievedLenght] = recievedBytes[i];
                    recievedLenght += 1;
                }

                // ReceiveMessage returns 0 only after a successful ParseMessage, 100 while the
                // gathered length is not one it parses, and another value when parsing fails. Only
                // 0 clears the buffer and releases the waiting SendMessage.
                if (ReceiveMessage(WClass) == 0)
                {
                    TextLog("received data \r\n" + Encoding.UTF8.GetString(RecievedData));
                    if (cresponse != null && !string.IsNullOrEmpty(cresponse.AppResponseCode))
                    {
                        TextLog("app response code is: \r\n" + cresponse.AppResponseCode);
                    }
                    // The buffer and count are reset before RecievedDataFlag is set, so the next
                    // reply starts again at index 0.
                    RecievedData = null;
                    RecievedData = new byte[4096];
                    recievedLenght = 0;
                    RecievedDataFlag = true;
                }
            }
            catch (Exception ex)
            {
                TextLog(ex);
            }
        }

        /// <summary>
        /// Returns the array itself, not a copy; see addBuffer for when it is set.
        /// </summary>
        public byte[] MultiAccData
        {
            get { return addBuffer; }
        }

        public int IsRecievingData
        {
            get { return Recieving; }
            set { Recieving = value; }
        }

        public bool MACActive
        {
            get { return _MACActive; }
            set { _MACActive = value; }
        }

        /// <summary>
        /// request_s is a struct, so the getter hands out a copy. To change one field, read the
        /// value, change it and assign the whole struct back. Building a message also rewrites
        /// fields of the stored copy.
        /// </summary>
        public request_s request
        {
            get { return _request; }
            set { _request = value; }
        }

        public response_s response
        {
            get { return _response; }
        }

        public clsrequests crequest
        {
            get { return _crequest; }
            set { _crequest = value; }
        }

        /// <summary>
        /// SendMessage replaces this with a new clsresponses at the start of each call, so a
        /// reference taken earlier still points at the old reply.
        /// </summary>
        public clsresponses cresponse
        {
            get { return _cresponse; }
        }

        private int MessageLen
        {
            get { return _messageLen; }
        }

        private int WClass
        {
            get { return _wclass; }
            set { _wclass = value; }
        }

        public int RetResponse
        {
            get { return _retResponse; }
            set { _retResponse = value; }
        }

        public CallBackThread getThread
        {
            get { return thrd; }
            set { thrd = value; }
        }

        /// <summary>
        /// Packs pairs of decimal digit characters into one byte each, with the first digit in the
        /// high nibble. The high nibble comes from shifting the character code left by 4 and
        /// keeping the low byte, which works because the low nibble of '0' to '9' equals the digit.
        /// Example "0027": '0'&lt;&lt;4 keeps 0x00 and adding 0 gives 0x00; '2'&lt;&lt;4 is 0x320,
        /// kept as 0x20, and adding 7 gives 0x27.
        /// </summary>
        private byte[] str2bcd(string str)
        {
            char[] sArray = str.ToCharArray();
            byte[] bData = new byte[(int)Math.Round(str.Length / 2d - 1) + 1];

            int i = 0;
            for (int s = 0; s <= str.Length - 1; s += 2)
            {
                byte b1 = (byte)(sArray[s] << 4);
                byte b2 = (byte)(sArray[s + 1] - '0');
                bData[i] = (byte)(b1 + b2);
                i += 1;
            }
            return bData;
        }

        /// <summary>
        /// Unpacks each byte into two characters, high nibble first, by adding 48 to each nibble:
        /// 0x27 gives "27", and the bytes 0x00 0x25 give "0025". A nibble above 9 yields a
        /// character past '9' rather than a digit.
        /// </summary>
        public string bcd2str(byte[] buf)
        {
            byte[] sArray = new byte[buf.Length * 2 + 1];
            ASCIIEncoding encoding = new ASCIIEncoding();

            for (int i = 0; i <= buf.Length - 1; i++)
            {
                byte b = buf[i];
                byte s1 = (byte)((b >> 4) + 48);
                byte s2 = (byte)((b & 15) + 48);

                sArray[i * 2] = s1;
                sArray[i * 2 + 1] = s2;
            }

            return encoding.GetString(sArray);
        }

        /// <summary>
        /// XORs the first size bytes of the two arrays into a new 8-byte array. size must not
        /// exceed 8 or the length of either input; generateMAC always passes 8.
        /// </summary>
        private byte[] xore(byte[] data1, byte[] data2, int size)
        {
            byte[] ret = new byte[8];

            for (int i = 0; i < size; i++)
            {
                ret[i] = (byte)(data1[i] ^ data2[i]);
            }
            return ret;
        }

        /// <summary>
        /// Builds the 8-byte MAC key from the message itself. Each of the first eight characters of
        /// terminalID is read as a hex digit d, and key byte i is data[dataOffset + d]. With
        /// dataOffset 12, the picks fall in bytes 12 to 27, which hold the type code, the terminal
        /// ID and the start of the amount. Example: "00000012" picks byte 12 six times, then bytes
        /// 13 and 14. A character that is not a hex digit throws FormatException.
        /// </summary>
        private byte[] generateKey(byte[] data, string terminalID, int dataOffset)
        {
            byte[] bufferINPUT = new byte[8];
            char[] chrArray = terminalID.ToCharArray();

            int i = 0;
            do
            {
                int num = Convert.ToByte(chrArray[i].ToString(), 16);
                bufferINPUT[i] = data[dataOffset + num];
                i += 1;
            }
            while (i <= 7);

            return bufferINPUT;
        }

        /// <summary>
        /// Chains the frame in 8-byte blocks. Each block is XORed with bufferTemp, and the result
        /// is passed to Encryption.stdDES together with bufferTemp and the key. Whatever bufferTemp
        /// holds after the last block is copied out as the MAC. Only the first bufferLen bytes,
        /// rounded up to a multiple of 8, are covered, so bufferLen must equal the frame length at
        /// call time. Always returns 1.
        /// </summary>
        private int generateMAC(byte[] data, byte[] key, ref byte[] mac)
        {
            byte[] block = new byte[8];
            byte[] bufferTemp = new byte[16];

            // Setting Key on this DES object makes the library throw CryptographicException for a
            // key of the wrong size or a weak or semi-weak DES key. The object is disposed before
            // any block is processed.
            DES provider = DES.Create();
            provider.Mode = CipherMode.ECB;
            provider.KeySize = 64;
            provider.BlockSize = 64;
            provider.Key = key;
            provider.CreateEncryptor().Dispose();
            provider.Dispose();

            // Round up buffer length to 8-byte boundary
            int paddedLen;
            if (bufferLen % 8 != 0)
            {
                // Example: a bufferLen of 61 gives 61 + 8 - 5 = 64, which is eight blocks. A
                // bufferLen of 64 stays 64.
                paddedLen = bufferLen + 8 - (bufferLen % 8);
            }
            else
            {
                paddedLen = bufferLen;
            }

            // The running value starts as eight zero bytes.
            int k = 0;
            do
            {
                bufferTemp[k] = 0;
                k += 1;
            }
            while (k <= 7);

            for (int i = 0; i < paddedLen; i += 8)
            {
                int j = 0;
                do
                {
                    // data is the whole 1025-byte build buffer, so the bytes between bufferLen and
                    // the padded length are the zeros that bufReset left there. The length check
                    // matters only past the end of the array.
                    block[j] = (i + j >= data.Length) ? (byte)0 : data[i + j];
                    j += 1;
                }
                while (j <= 7);

                byte[] localxore = xore(bufferTemp, block, 8);
                Encryption.stdDES(bufferTemp, localxore, key);
            }

            // mac is replaced by a new array, so the 1s the caller placed in macBuffer never reach
            // the frame.
            mac = new byte[8];
            int num3 = 0;
            do
            {
                mac[num3] = bufferTemp[num3];
                num3 += 1;
            }
            while (num3 <= 7);

            return 1;
        }

        /// <summary>
        /// Writes the string's ASCII bytes at bufferLen and advances the cursor by the character
        /// count. ASCIIEncoding turns each non-ASCII character into one '?', so byte count and
        /// character count stay equal. The buffer is never grown, so writing past its end throws.
        /// </summary>
        private void bufApp(byte[] buf, string field)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] bytes = encoding.GetBytes(field);

            for (int i = 0; i < field.Length; i++)
            {
                buf[bufferLen + i] = bytes[i];
            }
            bufferLen += field.Length;
        }

        /// <summary>
        /// Byte-array form of the same append.
        /// </summary>
        private void bufApp(byte[] buf, byte[] field)
        {
            for (int i = 0; i < field.Length; i++)
            {
                buf[bufferLen + i] = field[i];
            }
            bufferLen += field.Length;
        }

        /// <summary>
        /// Zeros the first len bytes and rewinds the cursor. These zeros are also the padding
        /// generateMAC reads past bufferLen.
        /// </summary>
        private void bufReset(byte[] buf, int len)
        {
            for (int i = 0; i < len; i++)
            {
                buf[i] = 0;
            }
            bufferLen = 0;
        }

        private int pmtCheckDigit(char[] id, int flag)
        {
            int num = 0;
            int i = id.Length - 1 - flag;
            int i1 = 2;

            while (i >= 0)
            {
                if (i1 > 7)
                {
                    i1 = 2;
                }
                num += Convert.ToByte(id[i].ToString()) * i1;
                i -= 1;
                i1 += 1;
            }

            int retCode;
            if (num % 11 > 1)
            {
                retCode = (byte)(11 - (num % 11)) + 48;
            }
            else
            {
                retCode = 0;
            }

            return ((byte)retCode == id[id.Length - flag]) ? 0 : -1;
        }

        /// <summary>
        /// Reads the six-digit trace number as text. Registry.GetValue returns the "000001" default
        /// when the key exists but the value does not, and returns null when the key itself is
        /// missing; the branch below turns that null into "000001" too. A value stored as anything
        /// but a string makes the cast throw.
        /// </summary>
        private string getStan()
        {
            string stan = (string)Registry.GetValue(keyName, "stan", "000001");
            if (stan == null)
            {
                stan = "1".PadLeft(6, '0');
            }
            return stan;
        }

        /// <summary>
        /// Parses the stored text as a number, adds 1 and stores the result left-padded to six
        /// digits, so "000041" becomes "000042". Non-numeric stored text makes Convert.ToInt64
        /// throw FormatException.
        /// </summary>
        private void incrStan()
        {
            long valueToStore = Convert.ToInt64(getStan()) + 1L;
            Registry.SetValue(keyName, "stan", valueToStore.ToString().PadLeft(6, '0'));
        }

        /// <summary>
        /// Adds str round(len/2) times, as a prefix for 'L' or a suffix for 'R'; any other letter
        /// changes nothing. With the two-character "20" the builders pass, a len of 18 adds nine
        /// copies, which is 18 characters. Math.Round rounds halves to even, so a len of 17 adds
        /// eight copies.
        /// </summary>
        private string padString(string data, int len, string str, char padding)
        {
            int num = (int)Math.Round(len / 2d);
            for (int i1 = 1; i1 <= num; i1++)
            {
                switch (padding)
                {
                    case 'L':
                        data = str + data;
                        break;
                    case 'R':
                        data = data + str;
                        break;
                    default:
                        break;
                }
            }
            return data;
        }

        /// <summary>
        /// Sets the run kind reversing is in: 0 for other, 1 for digits, 2 for letters. Any other
        /// value, such as the 3 that reversing passes at its end, clears all three flags.
        /// </summary>
        private void status(int type)
        {
            switch (type)
            {
                case 0:
                    other = true;
                    number = false;
                    En = false;
                    break;
                case 1:
                    other = false;
                    number = true;
                    En = false;
                    break;
                case 2:
                    other = false;
                    number = false;
                    En = true;
                    break;
                default:
                    other = false;
                    number = false;
                    En = false;
                    break;
            }
        }

        private string reverseString(string input)
        {
            string text = "";
            for (int i = input.Length - 1; i >= 0; i--)
            {
                text += input[i];
            }
            return text;
        }

        /// <summary>
        /// Only ASCII letters count here. char.IsDigit also accepts other Unicode decimal digits,
        /// such as Persian digits, so runs of those are reversed as well.
        /// </summary>
        private bool isEnLetter(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        /// <summary>
        /// Reverses every run of digits and every run of ASCII letters in place and leaves other
        /// characters where they are. A space inside a letter run stays part of it, but a space
        /// ends a digit run. Example: "ab12" becomes "ba21", and "hi you" becomes "uoy ih". Each
        /// run keeps its length, so later indexes stay valid. After CR LF removal, a string of 0 or
        /// 1 characters comes back unchanged and the state fields are left untouched.
        /// </summary>
        private string reversing(string data)
        {
            // Only the two-character CR LF sequence is removed; a lone CR or LF stays and closes
            // any run it follows.
            data = data.Replace("\r\n", "");
            if (data.Length > 1)
            {
                int i = 0;
                while (i < data.Length)
                {
                    // A digit closes a pending letter run by reversing it from En_pos_first to the
                    // previous index, and it opens a digit run if none is open.
                    if (char.IsDigit(data[i]))
                    {
                        if (!number)
                        {
                            number_pos_first = i;
                        }
                        if (En)
                        {
                            En_pos_last = i - 1;
                            int num2 = En_pos_last - En_pos_first + 1;
                            string text2 = reverseString(data.Substring(En_pos_first, num2));
                            data = data.Remove(En_pos_first, num2).Insert(En_pos_first, text2);
                        }
                        status(1);
                    }
                    else if (isEnLetter(data[i]))
                    {
                        // A letter does the mirror step: it opens a letter run if needed and
                        // closes any pending digit run.
                        if (!En)
                        {
                            En_pos_first = i;
                        }
                        if (number)
                        {
                            number_pos_last = i - 1;
                            int num3 = number_pos_last - number_pos_first + 1;
                            string text3 = reverseString(data.Substring(number_pos_first, num3));
                            data = data.Remove(number_pos_first, num3).Insert(number_pos_first, text3);
                        }
                        status(2);
                    }
                    else
                    {
                        // Any other character closes a digit run. It closes a letter run only if
                        // it is not a space, so a space after letters keeps the letter run open.
                        if (number)
                        {
                            number_pos_last = i - 1;
                            int num4 = number_pos_last - number_pos_first + 1;
                            string text4 = reverseString(data.Substring(number_pos_first, num4));
                            data = data.Remove(number_pos_first, num4).Insert(number_pos_first, text4);
                        }
                        else if (En && data[i].ToString() != " ")
                        {
                            En_pos_last = i - 1;
                            int num5 = En_pos_last - En_pos_first + 1;
                            string text5 = reverseString(data.Substring(En_pos_first, num5));
                            data = data.Remove(En_pos_first, num5).Insert(En_pos_first, text5);
                        }
                        if (data[i].ToString() == " " & En)
                        {
                            status(2);
                        }
                        else
                        {
                            status(0);
                        }
                    }
                    i++;
                }

                // Handle remaining tokens at the end
                if (number)
                {
                    number_pos_last = i - 1;
                    int num2 = number_pos_last - number_pos_first + 1;
                    string text2 = reverseString(data.Substring(number_pos_first, num2));
                    data = data.Remove(number_pos_first, num2).Insert(number_pos_first, text2);
                }
                else if (En)
                {
                    En_pos_last = i - 1;
                    int num3 = En_pos_last - En_pos_first + 1;
                    string text3 = reverseString(data.Substring(En_pos_first, num3));
                    data = data.Remove(En_pos_first, num3).Insert(En_pos_first, text3);
                }
                // Clears the run state so the next call starts fresh.
                status(3);
            }
            return data;
        }

        /// <summary>
        /// Lays the current request into a frame, in this order: a 12-byte bank label, a 4-byte
        /// type code, an 8-byte terminal ID, a 12-byte amount, the 6-digit trace number, the print
        /// field, a type-specific additional-data field led by a 2-byte BCD length, and an 8-byte
        /// MAC. It returns the frame length, or -1 for a Sale whose amount is all zeros. The
        /// request's terminalID, amount and printStr are rewritten in place.
        /// </summary>
        private int CreateMessage(int withClass)
        {
            // The frame must fit in 1025 bytes, because bufApp never grows the buffer.
            byte[] buffer = new byte[1025];
            byte[] macBuffer = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1 };
            byte[] arraytoadd = new byte[0];

            // Stored so that the reply is parsed with the same withClass.
            WClass = withClass;
            bufReset(buffer, 1024);

            if (withClass == 0)
            {
                // PadLeft never shortens. A terminal ID longer than 8, or an amount longer than
                // 12, keeps its length and shifts every later field.
                _request.terminalID = _request.terminalID.PadLeft(8, '0');
                _request.amount = _request.amount.PadLeft(12, '0');

                bool Utfflag;
                // The print field is either 24 spaces (for no text, empty text, or a type other
                // than Sale) or the encoded text. Utfflag records which form was built.
                if (_request.printStr == null)
                {
                    _request.printStr = " ".PadRight(24, ' ');
                    Utfflag = false;
                }
                else if (_request.printStr.Length == 0 | _request.msgTyp != MsgType.Sale)
                {
                    _request.printStr = " ".PadRight(24, ' ');
                    Utfflag = false;
                }
                else
                {
                    // Encoding steps: reorder the runs with reversing, convert the text through
                    // clsIranSystem into a list of strings, and join every item except the first
                    // and last after replacing C7 with 90 in each. The joined text is then
                    // left-padded with "20" to a multiple of 48 characters and read two characters
                    // at a time as hex bytes.
                    clsIranSystem irCls = new clsIranSystem();
                    string text2 = "";
                    string printStr = reversing(_request.printStr);
                    List<string> lst = irCls.get_Unicode_To_IranSystem(printStr);

                    for (int i1 = 1; i1 <= lst.Count - 2; i1++)
                    {
                        text2 += lst[i1].Replace("C7", "90");
                    }

                    if (text2.Length % 48 != 0)
                    {
                        // Example: 30 joined characters give a count of 48 - 30 = 18. padString
                        // then adds "20" nine times, so the field becomes 48 characters, or 24
                        // bytes.
                        int count = 48 - (text2.Length % 48);
                        _request.printStr = padString(text2, count, "20", 'L');
                    }
                    else
                    {
                        _request.printStr = text2;
                    }

                    // arraytoadd holds three ASCII digits giving the byte count, then the bytes
                    // themselves. For 48 characters: 48/2 = 24 is written as "024", the array is
                    // round(24 + 2) + 1 = 27 bytes long, and hex pairs 0 to 23 land at indexes 3
                    // to 26.
                    int num2 = _request.printStr.Length;
                    arraytoadd = new byte[(int)Math.Round(num2 / 2d + 2d) + 1];
                    double num3A = num2 / 2d;
                    string num3 = num3A.ToString().PadLeft(3, '0');
                    arraytoadd[0] = Convert.ToByte(num3[0]);
                    arraytoadd[1] = Convert.ToByte(num3[1]);
                    arraytoadd[2] = Convert.ToByte(num3[2]);

                    int i8 = 0;
                    int num4 = (int)Math.Round(num2 / 2d - 1d);
                    for (int i9 = 0; i9 <= num4; i9++)
                    {
                        arraytoadd[i9 + 3] = Convert.ToByte(_request.printStr.Substring(i8, 2), 16);
                        i8 += 2;
                    }
                    Utfflag = true;
                }

                // Checked after padding, so an empty amount or "0" also counts as zero. No bytes
                // have been written yet, but the request fields have already been rewritten.
                if (_request.msgTyp == MsgType.Sale && (_request.amount == "000000000000"))
                {
                    return -1;
                }
                else
                {
                    // Each label is exactly 12 characters. Any bankId outside 1 to 5 keeps the
                    // label used for bankId 1.
                    string bankName = "TEJARAT_BANK";
                    switch (_request.bankId)
                    {
                        case 1: bankName = "TEJARAT_BANK"; break;
                        case 2: bankName = "Day_Bank    "; break;
                        case 3: bankName = "PasargadBank"; break;
                        case 4: bankName = "_KESHAVARZI_"; break;
                        case 5: bankName = "_MABNA_CARD_"; break;
                    }

                    bufApp(buffer, bankName);

                    // A msgTyp outside the enum writes no type code, which moves every later field
                    // 4 bytes earlier.
                    switch (_request.msgTyp)
                    {
                        case MsgType.Sale:
                            bufApp(buffer, "0200");
                            break;
                        case MsgType.BalanceInquiry:
                            bufApp(buffer, "0231");
                            break;
                        case MsgType.BillPayment:
                            bufApp(buffer, "0217");
                            break;
                        case MsgType.SpecialPayment:
                            bufApp(buffer, "0220");
                            break;
                        case MsgType.SpecialPaymentWithID:
                            bufApp(buffer, "0230");
                            break;
                        case MsgType.StanReq:
                            bufApp(buffer, "0500");
                            break;
                        case MsgType.Cancelation:
                            bufApp(buffer, "0300");
                            break;
                        case MsgType.ACK:
                            bufApp(buffer, "0100");
                            break;
                    }

                    // ACK and Cancelation frames are only the 16 header bytes: no terminal ID, no
                    // trace number and no MAC.
                    if (_request.msgTyp == MsgType.ACK | _request.msgTyp == MsgType.Cancelation)
                    {
                        bufOrg = new byte[bufferLen];
                        int i15 = bufferLen - 1;
                        for (int i16 = 0; i16 <= i15; i16++)
                        {
                            bufOrg[i16] = buffer[i16];
                        }
                        _messageLen = bufferLen;
                        return bufOrg.Length;
                    }

                    bufApp(buffer, _request.terminalID);

                    // BalanceInquiry sends twelve zeros in place of the amount.
                    if (_request.msgTyp == MsgType.BalanceInquiry | _request.msgTyp == MsgType.Cancelation)
                    {
                        bufApp(buffer, "0".PadLeft(12, '0'));
                    }
                    else
                    {
                        bufApp(buffer, _request.amount);
                    }

                    // The stored trace number is sent unchanged. It advances only when a reply
                    // coded "00" is parsed, so a failed exchange reuses it.
                    bufApp(buffer, getStan());

                    if (Utfflag)
                    {
                        bufApp(buffer, arraytoadd);
                    }
                    else
                    {
                        bufApp(buffer, _request.printStr);
                    }

                    // Bill payment data is the total length, an optional POS serial, then billID
                    // and paymentID, each led by its own 2-byte BCD length. Example with a
                    // 13-character billID, a 10-character paymentID and no serial: the total is 2
                    // + 13 + 2 + 10 = 27, written as 0x00 0x27, followed by 0x00 0x13, the bill
                    // ID, 0x00 0x10 and the payment ID. A serial adds its length to the total.
                    if (_request.msgTyp == MsgType.BillPayment)
                    {
                        int billIDLen = _request.billID.Length;
                        string str5 = billIDLen.ToString().PadLeft(4, '0');
                        int paymentIDLen = _request.paymentID.Length;
                        string str6 = paymentIDLen.ToString().PadLeft(4, '0');
                        string str7 = Convert.ToString(2 + _request.billID.Length + 2 + _request.paymentID.Length).PadLeft(4, '0');
                        if (_request.POSSerialEnable)
                        {
                            paymentIDLen = int.Parse(str7) + _request.POSSerialData.Length;
                            str7 = paymentIDLen.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str7));
                        if (_request.POSSerialEnable)
                        {
                            bufApp(buffer, _request.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str5));
                        bufApp(buffer, _request.billID);
                        bufApp(buffer, str2bcd(str6));
                        bufApp(buffer, _request.paymentID);
                    }
                    else if (_request.msgTyp == MsgType.SpecialPayment)
                    {
                        // Special payment data is the total length, an optional serial,
                        // spServiceID with its BCD length, the multi-account length and data, then
                        // a 4-character table version. The total is 2 + the service length, plus 2
                        // + the data length when MultiAccEnable is set, plus the serial length,
                        // plus 4 when the data is non-empty and MultiAccTableVer is set. With
                        // MultiAccEnable off, the multi-account length is written as 0000.
                        string str9 = "0000";
                        int billIDLen = _request.spServiceID.Length;
                        string str10 = billIDLen.ToString().PadLeft(4, '0');
                        string str2;
                        if (_request.MultiAccEnable)
                        {
                            billIDLen = 2 + int.Parse(str10) + 2 + _request.MultiAccData.Length;
                            str2 = billIDLen.ToString().PadLeft(4, '0');
                        }
                        else
                        {
                            billIDLen = 2 + int.Parse(str10);
                            str2 = billIDLen.ToString().PadLeft(4, '0');
                        }
                        string str11 = str2;
                        if (_request.POSSerialEnable)
                        {
                            billIDLen = int.Parse(str11) + _request.POSSerialData.Length;
                            str11 = billIDLen.ToString().PadLeft(4, '0');
                        }
                        if (_request.MultiAccEnable)
                        {
                            billIDLen = _request.MultiAccData.Length;
                            str9 = billIDLen.ToString().PadLeft(4, '0');
                            if ((int.Parse(str9) > 0) && _request.MultiAccTableVer)
                            {
                                billIDLen = int.Parse(str11) + 4;
                                str11 = billIDLen.ToString().PadLeft(4, '0');
                            }
                        }
                        bufApp(buffer, str2bcd(str11));
                        if (_request.POSSerialEnable)
                        {
                            bufApp(buffer, _request.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str10));
                        bufApp(buffer, _request.spServiceID);
                        bufApp(buffer, str2bcd(str9));
                        bufApp(buffer, _request.MultiAccData);
                        if (_request.MultiAccTableVer)
                        {
                            bufApp(buffer, _request.MultiAccTableVerData.PadLeft(4, '0'));
                        }
                    }
                    else if (_request.msgTyp == MsgType.Sale & _request.MultiAccEnable)
                    {
                        // Sale with multi-account data: the total (data length, plus 4 for the
                        // table version, plus the serial length), then the serial, the data and
                        // the table version. An empty MultiAccData writes no additional-data field
                        // at all. A Sale without MultiAccEnable instead goes to the last branch,
                        // which writes a zero length.
                        int billIDLen = _request.MultiAccData.Length;
                        string str14 = billIDLen.ToString().PadLeft(4, '0');
                        if (int.Parse(str14) > 0)
                        {
                            if (_request.MultiAccTableVer)
                            {
                                billIDLen = int.Parse(str14) + 4;
                                str14 = billIDLen.ToString().PadLeft(4, '0');
                            }
                            if (_request.POSSerialEnable)
                            {
                                billIDLen = int.Parse(str14) + _request.POSSerialData.Length;
                                str14 = billIDLen.ToString().PadLeft(4, '0');
                            }
                            bufApp(buffer, str2bcd(str14));
                            if (_request.POSSerialEnable)
                            {
                                bufApp(buffer, _request.POSSerialData);
                            }
                            bufApp(buffer, _request.MultiAccData);
                            if (_request.MultiAccTableVer)
                            {
                                bufApp(buffer, _request.MultiAccTableVerData.PadLeft(4, '0'));
                            }
                        }
                    }
                    else if (_request.msgTyp == MsgType.SpecialPaymentWithID)
                    {
                        // The total is 2 + the service ID length, plus any serial length. It is
                        // followed by the serial, the service ID's own BCD length and the ID.
                        int billIDLen = _request.spServiceID.Length;
                        string str15 = billIDLen.ToString().PadLeft(4, '0');
                        billIDLen = 2 + int.Parse(str15);
                        string str16 = billIDLen.ToString().PadLeft(4, '0');
                        if (_request.POSSerialEnable)
                        {
                            billIDLen = int.Parse(str16) + _request.POSSerialData.Length;
                            str16 = billIDLen.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str16));
                        if (_request.POSSerialEnable)
                        {
                            bufApp(buffer, _request.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str15));
                        bufApp(buffer, _request.spServiceID);
                    }
                    else
                    {
                        // Every other type carries only a length, either 0000 or the serial
                        // length, followed by the serial itself when it is enabled.
                        string str17 = "0000";
                        if (_request.POSSerialEnable)
                        {
                            int billIDLen = int.Parse(str17) + _request.POSSerialData.Length;
                            str17 = billIDLen.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str17));
                        if (_request.POSSerialEnable)
                        {
                            bufApp(buffer, _request.POSSerialData);
                        }
                    }
                }
            }
            else
            {
                // Same layout as the withClass 0 branch, read from and written back to _crequest.
                // The one difference is that printed text is encoded for every message type, not
                // only Sale.
                _crequest.terminalID = _crequest.terminalID.PadLeft(8, '0');
                _crequest.amount = _crequest.amount.PadLeft(12, '0');

                bool Utfflag;
                if (_crequest.printStr == null || _crequest.printStr.Length == 0)
                {
                    _crequest.printStr = " ".PadRight(24, ' ');
                    Utfflag = false;
                }
                else
                {
                    clsIranSystem irCls = new clsIranSystem();
                    string replaced = "";
                    string printStr = reversing(_crequest.printStr);
                    List<string> list = irCls.get_Unicode_To_IranSystem(printStr);

                    for (int u = 1; u <= list.Count - 2; u++)
                    {
                        replaced = replaced + list[u].Replace("C7", "90");
                    }

                    if (replaced.Length % 48 != 0)
                    {
                        int count = 48 - (replaced.Length % 48);
                        _crequest.printStr = padString(replaced, count, "20", 'L');
                    }
                    else
                    {
                        _crequest.printStr = replaced;
                    }

                    int num2 = _crequest.printStr.Length;
                    arraytoadd = new byte[(int)Math.Round(num2 / 2d + 2d) + 1];
                    double num3A = num2 / 2d;
                    string num3 = num3A.ToString().PadLeft(3, '0');
                    arraytoadd[0] = Convert.ToByte(num3[0]);
                    arraytoadd[1] = Convert.ToByte(num3[1]);
                    arraytoadd[2] = Convert.ToByte(num3[2]);

                    int index = 0;
                    int num4 = (int)Math.Round(num2 / 2d - 1d);
                    for (int i = 0; i <= num4; i++)
                    {
                        arraytoadd[i + 3] = Convert.ToByte(_crequest.printStr.Substring(index, 2), 16);
                        index += 2;
                    }

                    Utfflag = true;
                }

                if (_crequest.msgTyp == MsgType.Sale && (_crequest.amount == "000000000000"))
                {
                    return -1;
                }
                else
                {
                    string bankName = "TEJARAT_BANK";
                    switch (_crequest.bankId)
                    {
                        case 1: bankName = "TEJARAT_BANK"; break;
                        case 2: bankName = "Day_Bank    "; break;
                        case 3: bankName = "PasargadBank"; break;
                        case 4: bankName = "_KESHAVARZI_"; break;
                        case 5: bankName = "_MABNA_CARD_"; break;
                    }

                    bufApp(buffer, bankName);

                    switch (_crequest.msgTyp)
                    {
                        case MsgType.Sale:
                            bufApp(buffer, "0200");
                            break;
                        case MsgType.BalanceInquiry:
                            bufApp(buffer, "0231");
                            break;
                        case MsgType.BillPayment:
                            bufApp(buffer, "0217");
                            break;
                        case MsgType.SpecialPayment:
                            bufApp(buffer, "0220");
                            break;
                        case MsgType.SpecialPaymentWithID:
                            bufApp(buffer, "0230");
                            break;
                        case MsgType.StanReq:
                            bufApp(buffer, "0500");
                            break;
                        case MsgType.Cancelation:
                            bufApp(buffer, "0300");
                            break;
                        case MsgType.ACK:
                            bufApp(buffer, "0100");
                            break;
                    }

                    if (_crequest.msgTyp == MsgType.ACK | _crequest.msgTyp == MsgType.Cancelation)
                    {
                        bufOrg = new byte[bufferLen];
                        int num5 = bufferLen - 1;
                        for (int i2 = 0; i2 <= num5; i2++)
                        {
                            bufOrg[i2] = buffer[i2];
                        }
                        _messageLen = bufferLen;
                        return bufOrg.Length;
                    }

                    bufApp(buffer, _crequest.terminalID);

                    if (_crequest.msgTyp == MsgType.BalanceInquiry | _crequest.msgTyp == MsgType.Cancelation)
                    {
                        bufApp(buffer, "0".PadLeft(12, '0'));
                    }
                    else
                    {
                        bufApp(buffer, _crequest.amount);
                    }

                    bufApp(buffer, getStan());

                    if (Utfflag)
                    {
                        bufApp(buffer, arraytoadd);
                    }
                    else
                    {
                        bufApp(buffer, _crequest.printStr);
                    }

                    if (_crequest.msgTyp == MsgType.BillPayment)
                    {
                        int num6 = _crequest.billID.Length;
                        string str4 = num6.ToString().PadLeft(4, '0');
                        int numPaymentID = _crequest.paymentID.Length;
                        string str5 = numPaymentID.ToString().PadLeft(4, '0');
                        string str6 = Convert.ToString(2 + _crequest.billID.Length + 2 + _crequest.paymentID.Length).PadLeft(4, '0');
                        if (_crequest.POSSerialEnable)
                        {
                            numPaymentID = int.Parse(str6) + _crequest.POSSerialData.Length;
                            str6 = numPaymentID.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str6));
                        if (_crequest.POSSerialEnable)
                        {
                            bufApp(buffer, _crequest.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str4));
                        bufApp(buffer, _crequest.billID);
                        bufApp(buffer, str2bcd(str5));
                        bufApp(buffer, _crequest.paymentID);
                    }
                    else if (_crequest.msgTyp == MsgType.SpecialPayment)
                    {
                        string str8 = "0000";
                        int num6 = _crequest.spServiceID.Length;
                        string str9 = num6.ToString().PadLeft(4, '0');
                        string str2;
                        if (_crequest.MultiAccEnable)
                        {
                            num6 = 2 + int.Parse(str9) + 2 + _crequest.MultiAccData.Length;
                            str2 = num6.ToString().PadLeft(4, '0');
                        }
                        else
                        {
                            num6 = 2 + int.Parse(str9);
                            str2 = num6.ToString().PadLeft(4, '0');
                        }
                        string str10 = str2;
                        int numPaymentID;
                        if (_crequest.POSSerialEnable)
                        {
                            numPaymentID = int.Parse(str10) + _crequest.POSSerialData.Length;
                            str10 = numPaymentID.ToString().PadLeft(4, '0');
                        }
                        if (_crequest.MultiAccEnable)
                        {
                            numPaymentID = _crequest.MultiAccData.Length;
                            str8 = numPaymentID.ToString().PadLeft(4, '0');
                            if ((int.Parse(str8) > 0) && _crequest.MultiAccTableVer)
                            {
                                numPaymentID = int.Parse(str10) + 4;
                                str10 = numPaymentID.ToString().PadLeft(4, '0');
                            }
                        }
                        bufApp(buffer, str2bcd(str10));
                        if (_crequest.POSSerialEnable)
                        {
                            bufApp(buffer, _crequest.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str9));
                        bufApp(buffer, _crequest.spServiceID);
                        bufApp(buffer, str2bcd(str8));
                        bufApp(buffer, _crequest.MultiAccData);
                        if (_crequest.MultiAccTableVer)
                        {
                            bufApp(buffer, _crequest.MultiAccTableVerData.PadLeft(4, '0'));
                        }
                    }
                    else if (_crequest.msgTyp == MsgType.Sale & _crequest.MultiAccEnable)
                    {
                        int num6 = _crequest.MultiAccData.Length;
                        string str12 = num6.ToString().PadLeft(4, '0');
                        if (int.Parse(str12) > 0)
                        {
                            if (_crequest.MultiAccTableVer)
                            {
                                num6 = int.Parse(str12) + 4;
                                str12 = num6.ToString().PadLeft(4, '0');
                            }
                            if (_crequest.POSSerialEnable)
                            {
                                int numPaymentID = int.Parse(str12) + _crequest.POSSerialData.Length;
                                str12 = numPaymentID.ToString().PadLeft(4, '0');
                            }
                            bufApp(buffer, str2bcd(str12));
                            if (_crequest.POSSerialEnable)
                            {
                                bufApp(buffer, _crequest.POSSerialData);
                            }
                            bufApp(buffer, _crequest.MultiAccData);
                            if (_crequest.MultiAccTableVer)
                            {
                                bufApp(buffer, _crequest.MultiAccTableVerData.PadLeft(4, '0'));
                            }
                        }
                    }
                    else if (_crequest.msgTyp == MsgType.SpecialPaymentWithID)
                    {
                        int num6 = _crequest.spServiceID.Length;
                        string str13 = num6.ToString().PadLeft(4, '0');
                        num6 = 2 + int.Parse(str13);
                        string str14 = num6.ToString().PadLeft(4, '0');
                        if (_crequest.POSSerialEnable)
                        {
                            int numPaymentID = int.Parse(str14) + _crequest.POSSerialData.Length;
                            str14 = numPaymentID.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str14));
                        if (_crequest.POSSerialEnable)
                        {
                            bufApp(buffer, _crequest.POSSerialData);
                        }
                        bufApp(buffer, str2bcd(str13));
                        bufApp(buffer, _crequest.spServiceID);
                    }
                    else
                    {
                        string str15 = "0000";
                        if (_crequest.POSSerialEnable)
                        {
                            int numPaymentID = int.Parse(str15) + _crequest.POSSerialData.Length;
                            str15 = numPaymentID.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str15));
                        if (_crequest.POSSerialEnable)
                        {
                            bufApp(buffer, _crequest.POSSerialData);
                        }
                    }
                }
            }

            // The key is taken from bytes 12 to 27 of this same frame, chosen by the terminal ID's
            // hex digits. It must therefore be derived after the header and terminal ID are
            // written and before the MAC is appended.
            if (withClass == 0)
            {
                generateMAC(buffer, generateKey(buffer, _request.terminalID, 12), ref macBuffer);
            }
            else
            {
                generateMAC(buffer, generateKey(buffer, _crequest.terminalID, 12), ref macBuffer);
            }

            // The MAC covers every byte before it and is appended last, which grows bufferLen by
            // 8.
            bufApp(buffer, macBuffer);

            // Build final buffer from buffer[0..bufferLen-1]
            bufOrg = new byte[bufferLen];
            int numTo = bufferLen - 1;
            for (int i = 0; i <= numTo; i++)
            {
                bufOrg[i] = buffer[i];
            }

            _messageLen = bufferLen;
            return bufOrg.Length;
        }

        /// <summary>
        /// Builds the same frame as CreateMessage and returns it as a byte array, also kept in
        /// bufOrg. Differences: rejected input returns an empty array instead of -1, and a
        /// withClass 0 BillPayment is rejected when the trimmed billID or paymentID is shorter than
        /// 6. Only ACK ends after the header, while Cancelation gets a full body and MAC. WClass is
        /// not updated.
        /// </summary>
        public byte[] CreateMessageBuf(int withClass)
        {
            byte[] buffer = new byte[0x401];
            byte[] macBuffer = new byte[] { 1, 1, 1, 1, 1, 1, 1, 1 };
            byte[] arraytoadd = new byte[0];

            // 0x400 is 1024, the same count CreateMessage clears.
            bufReset(buffer, 0x400);

            if (withClass == 0)
            {
                _request.terminalID = _request.terminalID.PadLeft(8, '0');
                _request.amount = _request.amount.PadLeft(12, '0');

                bool Utfflag;

                // The | operator binds tighter than ||, so this reads as null || (empty | not
                // Sale), the same test CreateMessage makes.
                if (_request.printStr == null || _request.printStr.Length == 0 | _request.msgTyp != MsgType.Sale)
                {
                    _request.printStr = " ".PadRight(24, ' ');
                    Utfflag = false;
                }
                else
                {
                    clsIranSystem irCls = new clsIranSystem();
                    string text2 = "";
                    string printStr = reversing(_request.printStr);
                    List<string> lst = irCls.get_Unicode_To_IranSystem(printStr);

                    for (int i2 = 1; i2 <= lst.Count - 2; i2++)
                    {
                        text2 += lst[i2].Replace("C7", "90");
                    }

                    if (text2.Length % 48 != 0)
                    {
                        int count = 48 - (text2.Length % 48);
                        _request.printStr = padString(text2, count, "20", 'L');
                    }
                    else
                    {
                        _request.printStr = text2;
                    }

                    int num3 = _request.printStr.Length;
                    arraytoadd = new byte[(int)Math.Round(num3 / 2d + 2d) + 1];
                    double num7 = num3 / 2d;
                    string num8 = num7.ToString().PadLeft(3, '0');
                    arraytoadd[0] = Convert.ToByte(num8[0]);
                    arraytoadd[1] = Convert.ToByte(num8[1]);
                    arraytoadd[2] = Convert.ToByte(num8[2]);

                    int i10 = 0;
                    int num9 = (int)Math.Round(num3 / 2d - 1d);
                    for (int i11 = 0; i11 <= num9; i11++)
                    {
                        arraytoadd[i11 + 3] = Convert.ToByte(_request.printStr.Substring(i10, 2), 16);
                        i10 += 2;
                    }

                    Utfflag = true;
                }

                if (_request.msgTyp == MsgType.Sale && (_request.amount == "000000000000"))
                {
                    return new byte[0];
                }

                // Only the withClass 0 branch has this length check.
                if ((_request.msgTyp == MsgType.BillPayment) && (_request.billID.Trim().Length < 6 || _request.paymentID.Trim().Length < 6))
                {
                    return new byte[0];
                }

                string bankName = "TEJARAT_BANK";
                switch (_request.bankId)
                {
                    case 1: bankName = "TEJARAT_BANK"; break;
                    case 2: bankName = "Day_Bank    "; break;
                    case 3: bankName = "PasargadBank"; break;
                    case 4: bankName = "_KESHAVARZI_"; break;
                    case 5: bankName = "_MABNA_CARD_"; break;
                }
                bufApp(buffer, bankName);

                switch (_request.msgTyp)
                {
                    case MsgType.Sale:
                        bufApp(buffer, "0200");
                        break;
                    case MsgType.BalanceInquiry:
                        bufApp(buffer, "0231");
                        break;
                    case MsgType.BillPayment:
                        bufApp(buffer, "0217");
                        break;
                    case MsgType.SpecialPayment:
                        bufApp(buffer, "0220");
                        break;
                    case MsgType.SpecialPaymentWithID:
                        bufApp(buffer, "0230");
                        break;
                    case MsgType.StanReq:
                        bufApp(buffer, "0500");
                        break;
                    case MsgType.Cancelation:
                        bufApp(buffer, "0300");
                        break;
                    case MsgType.ACK:
                        bufApp(buffer, "0100");
                        // ACK returns its 16 header bytes with no MAC. Cancelation falls through
                        // and gets a terminal ID, a zero amount, the trace number, the default
                        // additional-data field and a MAC.
                        bufOrg = buffer.Take(bufferLen).ToArray();
                        _messageLen = bufferLen;
                        return bufOrg;
                }

                bufApp(buffer, _request.terminalID);

                if (_request.msgTyp == MsgType.BalanceInquiry | _request.msgTyp == MsgType.Cancelation)
                {
                    bufApp(buffer, "0".PadLeft(12, '0'));
                }
                else
                {
                    bufApp(buffer, _request.amount);
                }

                bufApp(buffer, getStan());

                if (Utfflag)
                {
                    bufApp(buffer, arraytoadd);
                }
                else
                {
                    bufApp(buffer, _request.printStr);
                }

                if (_request.msgTyp == MsgType.BillPayment)
                {
                    int num11 = _request.billID.Length;
                    string str5 = num11.ToString().PadLeft(4, '0');
                    num11 = _request.paymentID.Length;
                    string str6 = num11.ToString().PadLeft(4, '0');
                    string str7 = Convert.ToString(2 + _request.billID.Length + 2 + _request.paymentID.Length).PadLeft(4, '0');
                    if (_request.POSSerialEnable)
                    {
                        num11 = int.Parse(str7) + _request.POSSerialData.Length;
                        str7 = num11.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str7));
                    if (_request.POSSerialEnable)
                    {
                        bufApp(buffer, _request.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str5));
                    bufApp(buffer, _request.billID);
                    bufApp(buffer, str2bcd(str6));
                    bufApp(buffer, _request.paymentID);
                }
                else if (_request.msgTyp == MsgType.SpecialPayment)
                {
                    string str9 = "0000";
                    int num11 = _request.spServiceID.Length;
                    string str10 = num11.ToString().PadLeft(4, '0');
                    string str2;
                    if (_request.MultiAccEnable)
                    {
                        num11 = 2 + int.Parse(str10) + 2 + _request.MultiAccData.Length;
                        str2 = num11.ToString().PadLeft(4, '0');
                    }
                    else
                    {
                        num11 = 2 + int.Parse(str10);
                        str2 = num11.ToString().PadLeft(4, '0');
                    }
                    string str11 = str2;
                    if (_request.POSSerialEnable)
                    {
                        num11 = int.Parse(str11) + _request.POSSerialData.Length;
                        str11 = num11.ToString().PadLeft(4, '0');
                    }
                    if (_request.MultiAccEnable)
                    {
                        num11 = _request.MultiAccData.Length;
                        str9 = num11.ToString().PadLeft(4, '0');
                        if ((int.Parse(str9) > 0) && _request.MultiAccTableVer)
                        {
                            num11 = int.Parse(str11) + 4;
                            str11 = num11.ToString().PadLeft(4, '0');
                        }
                    }
                    bufApp(buffer, str2bcd(str11));
                    if (_request.POSSerialEnable)
                    {
                        bufApp(buffer, _request.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str10));
                    bufApp(buffer, _request.spServiceID);
                    bufApp(buffer, str2bcd(str9));
                    bufApp(buffer, _request.MultiAccData);
                    if (_request.MultiAccTableVer)
                    {
                        bufApp(buffer, _request.MultiAccTableVerData.PadLeft(4, '0'));
                    }
                }
                else if (_request.msgTyp == MsgType.Sale & _request.MultiAccEnable)
                {
                    int num11 = _request.MultiAccData.Length;
                    string str13 = num11.ToString().PadLeft(4, '0');
                    if (int.Parse(str13) > 0)
                    {
                        if (_request.MultiAccTableVer)
                        {
                            num11 = int.Parse(str13) + 4;
                            str13 = num11.ToString().PadLeft(4, '0');
                        }
                        if (_request.POSSerialEnable)
                        {
                            num11 = int.Parse(str13) + _request.POSSerialData.Length;
                            str13 = num11.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str13));
                        if (_request.POSSerialEnable)
                        {
                            bufApp(buffer, _request.POSSerialData);
                        }
                        bufApp(buffer, _request.MultiAccData);
                        if (_request.MultiAccTableVer)
                        {
                            bufApp(buffer, _request.MultiAccTableVerData.PadLeft(4, '0'));
                        }
                    }
                }
                else if (_request.msgTyp == MsgType.SpecialPaymentWithID)
                {
                    int num11 = _request.spServiceID.Length;
                    string str13 = num11.ToString().PadLeft(4, '0');
                    num11 = 2 + int.Parse(str13);
                    string str14 = num11.ToString().PadLeft(4, '0');
                    if (_request.POSSerialEnable)
                    {
                        num11 = int.Parse(str14) + _request.POSSerialData.Length;
                        str14 = num11.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str14));
                    if (_request.POSSerialEnable)
                    {
                        bufApp(buffer, _request.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str13));
                    bufApp(buffer, _request.spServiceID);
                }
                else
                {
                    string str15 = "0000";
                    if (_request.POSSerialEnable)
                    {
                        int num11 = int.Parse(str15) + _request.POSSerialData.Length;
                        str15 = num11.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str15));
                    if (_request.POSSerialEnable)
                    {
                        bufApp(buffer, _request.POSSerialData);
                    }
                }
            }
            else
            {
                // Mirrors the withClass 0 branch on _crequest, without the bill ID length check
                // and with text encoded for any message type.
                _crequest.terminalID = _crequest.terminalID.PadLeft(8, '0');
                _crequest.amount = _crequest.amount.PadLeft(12, '0');

                bool Utfflag;

                if (_crequest.printStr == null || _crequest.printStr.Length == 0)
                {
                    _crequest.printStr = " ".PadRight(24, ' ');
                    Utfflag = false;
                }
                else
                {
                    clsIranSystem irCls2 = new clsIranSystem();
                    string text3 = "";
                    string printStr2 = reversing(_crequest.printStr);
                    List<string> list = irCls2.get_Unicode_To_IranSystem(printStr2);

                    for (int i1 = 1; i1 <= list.Count - 2; i1++)
                    {
                        text3 = text3 + list[i1].Replace("C7", "90");
                    }

                    if (text3.Length % 48 != 0)
                    {
                        int count = 48 - (text3.Length % 48);
                        _crequest.printStr = padString(text3, count, "20", 'L');
                    }
                    else
                    {
                        _crequest.printStr = text3;
                    }

                    int len = _crequest.printStr.Length;
                    arraytoadd = new byte[(int)Math.Round(len / 2d + 2d) + 1];
                    double num7 = len / 2d;
                    string num8 = num7.ToString().PadLeft(3, '0');
                    arraytoadd[0] = Convert.ToByte(num8[0]);
                    arraytoadd[1] = Convert.ToByte(num8[1]);
                    arraytoadd[2] = Convert.ToByte(num8[2]);

                    int r2 = 0;
                    int num9 = (int)Math.Round(len / 2d - 1d);
                    for (int s2 = 0; s2 <= num9; s2++)
                    {
                        arraytoadd[s2 + 3] = Convert.ToByte(_crequest.printStr.Substring(r2, 2), 16);
                        r2 += 2;
                    }

                    Utfflag = true;
                }

                if (_crequest.msgTyp == MsgType.Sale && (_crequest.amount == "000000000000"))
                {
                    return new byte[0];
                }

                string bankName = "TEJARAT_BANK";
                switch (_crequest.bankId)
                {
                    case 1: bankName = "TEJARAT_BANK"; break;
                    case 2: bankName = "Day_Bank    "; break;
                    case 3: bankName = "PasargadBank"; break;
                    case 4: bankName = "_KESHAVARZI_"; break;
                    case 5: bankName = "_MABNA_CARD_"; break;
                }
                bufApp(buffer, bankName);

                switch (_crequest.msgTyp)
                {
                    case MsgType.Sale:
                        bufApp(buffer, "0200");
                        break;
                    case MsgType.BalanceInquiry:
                        bufApp(buffer, "0231");
                        break;
                    case MsgType.BillPayment:
                        bufApp(buffer, "0217");
                        break;
                    case MsgType.SpecialPayment:
                        bufApp(buffer, "0220");
                        break;
                    case MsgType.SpecialPaymentWithID:
                        bufApp(buffer, "0230");
                        break;
                    case MsgType.StanReq:
                        bufApp(buffer, "0500");
                        break;
                    case MsgType.Cancelation:
                        bufApp(buffer, "0300");
                        break;
                    case MsgType.ACK:
                        bufApp(buffer, "0100");
                        bufOrg = buffer.Take(bufferLen).ToArray();
                        _messageLen = bufferLen;
                        return bufOrg;
                }

                bufApp(buffer, _crequest.terminalID);

                if (_crequest.msgTyp == MsgType.BalanceInquiry | _crequest.msgTyp == MsgType.Cancelation)
                {
                    bufApp(buffer, "0".PadLeft(12, '0'));
                }
                else
                {
                    bufApp(buffer, _crequest.amount);
                }

                bufApp(buffer, getStan());

                if (Utfflag)
                {
                    bufApp(buffer, arraytoadd);
                }
                else
                {
                    bufApp(buffer, _crequest.printStr);
                }

                if (_crequest.msgTyp == MsgType.BillPayment)
                {
                    int num29 = _crequest.billID.Length;
                    string str5 = num29.ToString().PadLeft(4, '0');
                    num29 = _crequest.paymentID.Length;
                    string str6 = num29.ToString().PadLeft(4, '0');
                    string str7 = Convert.ToString(2 + _crequest.billID.Length + 2 + _crequest.paymentID.Length).PadLeft(4, '0');
                    if (_crequest.POSSerialEnable)
                    {
                        num29 = int.Parse(str7) + _crequest.POSSerialData.Length;
                        str7 = num29.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str7));
                    if (_crequest.POSSerialEnable)
                    {
                        bufApp(buffer, _crequest.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str5));
                    bufApp(buffer, _crequest.billID);
                    bufApp(buffer, str2bcd(str6));
                    bufApp(buffer, _crequest.paymentID);
                }
                else if (_crequest.msgTyp == MsgType.SpecialPayment)
                {
                    string str8 = "0000";
                    int num29 = _crequest.spServiceID.Length;
                    string str9 = num29.ToString().PadLeft(4, '0');
                    string str2;
                    if (_crequest.MultiAccEnable)
                    {
                        num29 = 2 + int.Parse(str9) + 2 + _crequest.MultiAccData.Length;
                        str2 = num29.ToString().PadLeft(4, '0');
                    }
                    else
                    {
                        num29 = 2 + int.Parse(str9);
                        str2 = num29.ToString().PadLeft(4, '0');
                    }
                    string str10 = str2;
                    if (_crequest.POSSerialEnable)
                    {
                        num29 = int.Parse(str10) + _crequest.POSSerialData.Length;
                        str10 = num29.ToString().PadLeft(4, '0');
                    }
                    if (_crequest.MultiAccEnable)
                    {
                        num29 = _crequest.MultiAccData.Length;
                        str8 = num29.ToString().PadLeft(4, '0');
                        if ((int.Parse(str8) > 0) && _crequest.MultiAccTableVer)
                        {
                            num29 = int.Parse(str10) + 4;
                            str10 = num29.ToString().PadLeft(4, '0');
                        }
                    }
                    bufApp(buffer, str2bcd(str10));
                    if (_crequest.POSSerialEnable)
                    {
                        bufApp(buffer, _crequest.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str9));
                    bufApp(buffer, _crequest.spServiceID);
                    bufApp(buffer, str2bcd(str8));
                    bufApp(buffer, _crequest.MultiAccData);
                    if (_crequest.MultiAccTableVer)
                    {
                        bufApp(buffer, _crequest.MultiAccTableVerData.PadLeft(4, '0'));
                    }
                }
                else if (_crequest.msgTyp == MsgType.Sale & _crequest.MultiAccEnable)
                {
                    int num29 = _crequest.MultiAccData.Length;
                    string str12 = num29.ToString().PadLeft(4, '0');
                    if (int.Parse(str12) > 0)
                    {
                        if (_crequest.MultiAccTableVer)
                        {
                            num29 = int.Parse(str12) + 4;
                            str12 = num29.ToString().PadLeft(4, '0');
                        }
                        if (_crequest.POSSerialEnable)
                        {
                            num29 = int.Parse(str12) + _crequest.POSSerialData.Length;
                            str12 = num29.ToString().PadLeft(4, '0');
                        }
                        bufApp(buffer, str2bcd(str12));
                        if (_crequest.POSSerialEnable)
                        {
                            bufApp(buffer, _crequest.POSSerialData);
                        }
                        bufApp(buffer, _crequest.MultiAccData);
                        if (_crequest.MultiAccTableVer)
                        {
                            bufApp(buffer, _crequest.MultiAccTableVerData.PadLeft(4, '0'));
                        }
                    }
                }
                else if (_crequest.msgTyp == MsgType.SpecialPaymentWithID)
                {
                    int num29 = _crequest.spServiceID.Length;
                    string str13 = num29.ToString().PadLeft(4, '0');
                    num29 = 2 + int.Parse(str13);
                    string str14 = num29.ToString().PadLeft(4, '0');
                    if (_crequest.POSSerialEnable)
                    {
                        num29 = int.Parse(str14) + _crequest.POSSerialData.Length;
                        str14 = num29.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str14));
                    if (_crequest.POSSerialEnable)
                    {
                        bufApp(buffer, _crequest.POSSerialData);
                    }
                    bufApp(buffer, str2bcd(str13));
                    bufApp(buffer, _crequest.spServiceID);
                }
                else
                {
                    string str15 = "0000";
                    if (_crequest.POSSerialEnable)
                    {
                        int num29 = int.Parse(str15) + _crequest.POSSerialData.Length;
                        str15 = num29.ToString().PadLeft(4, '0');
                    }
                    bufApp(buffer, str2bcd(str15));
                    if (_crequest.POSSerialEnable)
                    {
                        bufApp(buffer, _crequest.POSSerialData);
                    }
                }
            }

            if (withClass == 0)
            {
                generateMAC(buffer, generateKey(buffer, _request.terminalID, 12), ref macBuffer);
            }
            else
            {
                generateMAC(buffer, generateKey(buffer, _crequest.terminalID, 12), ref macBuffer);
            }

            bufApp(buffer, macBuffer);

            // Copies exactly bufferLen bytes, MAC included.
            bufOrg = new byte[bufferLen];
            for (int m = 0; m < bufferLen; m++)
            {
                bufOrg[m] = buffer[m];
            }
            _messageLen = bufferLen;
            return bufOrg;
        }

        /// <summary>
        /// Copies length bytes from srcArray, starting at srcArrayPos, into desArray starting at
        /// index 0. desArray must hold at least length bytes.
        /// </summary>
        public void memcpy(byte[] desArray, byte[] srcArray, int srcArrayPos, int length)
        {
            int i = 0;
            for (int i2 = srcArrayPos; i2 < srcArrayPos + length; i2++)
            {
                desArray[i] = srcArray[i2];
                i += 1;
            }
        }

        /// <summary>
        /// Reads bytes start through start + to inclusive, which is to + 1 bytes, and keeps each
        /// non-zero byte as a character; for example, start 5 and to 3 cover bytes 5 to 8. Zero
        /// bytes are dropped, not turned into spaces.
        /// </summary>
        public string AsciiEncode(int start, int to, byte[] buffer)
        {
            string text = String.Empty;
            for (int i = start; i <= start + to; i++)
            {
                if (buffer[i] != 0)
                {
                    text += (char)buffer[i];
                }
            }
            return text;
        }

        /// <summary>
        /// Decodes a serial reply into response (withClass 0) or cresponse. Byte 0 is a flag, then
        /// come the bank name (1 to 12), the type code (13 to 16) and the app and switch response
        /// codes (17 to 20). Fixed fields run up to byte 97, a BCD additional length sits at 98 to
        /// 99, then optional data, a 12-byte POS serial and tagged fields. Returns 0, -1 for short,
        /// unknown or unreadable input, or -21.
        /// </summary>
        public int ParseMessage(byte[] buffer, int withClass)
        {
            int RetCode;
            try
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                int MsgStartIndex = 0;

                // Anything no longer than the 8-byte tail is rejected before any field is touched.
                if (buffer.Length <= 8)
                {
                    return -1;
                }

                byte[] macBuffer = new byte[buffer.Length - 8];
                try
                {
                    int num30 = buffer.Length - 9;
                    for (int num31 = 0; num31 <= num30; num31++)
                    {
                        macBuffer[num31] = buffer[num31];
                    }

                    // Byte 0 is not part of any field; a value of 1 marks oldResponse.
                    byte num32 = buffer[0];
                    int index1 = MsgStartIndex + 1;

                    if (withClass == 0)
                    {
                        _response.oldResponse = num32 == 1;
                        _response.BankingAppName = encoding.GetString(buffer, index1, 12);
                        int num33 = index1 + 12;
                        string str6 = encoding.GetString(buffer, num33, 4);

                        if (str6 == "0200") _response.msgTyp = MsgType.Sale;
                        else if (str6 == "0231") _response.msgTyp = MsgType.BalanceInquiry;
                        else if (str6 == "0217") _response.msgTyp = MsgType.BillPayment;
                        else if (str6 == "0220") _response.msgTyp = MsgType.SpecialPayment;
                        else if (str6 == "0230") _response.msgTyp = MsgType.SpecialPaymentWithID;
                        else if (str6 == "0300") _response.msgTyp = MsgType.Cancelation;
                        else if (str6 == "0100") _response.msgTyp = MsgType.ACK;
                        else if (str6 == "0500") _response.msgTyp = MsgType.StanReq;
                        else
                        {
                            return -1;
                        }

                        int num34 = num33 + 4;
                        _response.AppResponseCode = encoding.GetString(buffer, num34, 2);
                        int num35 = num34 + 2;
                        _response.SwitchResponseCode = encoding.GetString(buffer, num35, 2);
                        int num36 = num35 + 2;

                        // ACK and Cancelation replies end after the response codes. This early
                        // return skips the trace-number increment and the 98 remap below, and
                        // leaves bufferLen unchanged.
                        if ((str6 == "0100") || (str6 == "0300"))
                        {
                            return 0;
                        }

                        // Fixed-width fields start at byte 21: terminal ID 8, amount 12, trace
                        // number 6, PAN 19, time 6, date 8, system trace number 12 and approval
                        // code 6 bytes. encoding.GetString throws on a shorter frame, and the
                        // inner catch turns that into -1.
                        _response.TerminalID = encoding.GetString(buffer, num36, 8);
                        int num37 = num36 + 8;
                        _response.Amount = encoding.GetString(buffer, num37, 12);
                        int num38 = num37 + 12;
                        _response.STAN = encoding.GetString(buffer, num38, 6);
                        int num39 = num38 + 6;
                        _response.PAN = encoding.GetString(buffer, num39, 19);
                        int num40 = num39 + 19;
                        _response.Timee = encoding.GetString(buffer, num40, 6);
                        int num41 = num40 + 6;
                        _response.Datee = encoding.GetString(buffer, num41, 8);
                        int num42 = num41 + 8;
                        _response.SystemTraceNumber = encoding.GetString(buffer, num42, 12);
                        int num43 = num42 + 12;
                        _response.ApprovalCode = encoding.GetString(buffer, num43, 6);
                        int num44 = num43 + 6;
                        // The two BCD bytes give a four-digit length: 0x00 0x25 becomes "0025",
                        // which is 25. Zero means no type-specific data follows.
                        string num46 = bcd2str(new byte[] { buffer[num44], buffer[num44 + 1] });
                        int num45 = num44 + 2;
                        int num47 = Convert.ToInt16(num46);

                        if (num47 != 0)
                        {
                            // Bill payment and special payment data carry a second 2-byte BCD
                            // length of their own. The cursor moves past that inner length's worth
                            // of text, not by the outer length.
                            if (_response.msgTyp == MsgType.BillPayment)
                            {
                                string str9 = bcd2str(new byte[] { buffer[num45], buffer[num45 + 1] });
                                int num48 = num45 + 2;
                                int num49 = Convert.ToInt16(str9);
                                _response.BillPaidDate = encoding.GetString(buffer, num48, num49);
                                num45 = num48 + num49;
                            }
                            else if (_response.msgTyp == MsgType.SpecialPayment)
                            {
                                string str10 = bcd2str(new byte[] { buffer[num45], buffer[num45 + 1] });
                                int num50 = num45 + 2;
                                int num51 = Convert.ToInt16(str10);
                                _response.PaymentCode = encoding.GetString(buffer, num50, num51);
                                num45 = num50 + num51;
                            }
                            else if (_response.msgTyp == MsgType.Sale && _request.MultiAccEnable)
                            {
                                addBuffer = new byte[num47];
                                int num52 = num47 - 1;
                                for (int num53 = 0; num53 <= num52; num53++)
                                {
                                    addBuffer[num53] = buffer[num53 + num45];
                                }
                                num45 += num47;
                            }
                        }

                        // The POS serial follows right after the additional data. The six fields
                        // below are given defaults, so a reply without tags does not keep the
                        // previous reply's values.
                        _response.POSSerialNo = encoding.GetString(buffer, num45, 12);
                        int num54 = num45 + 12;
                        _response.POSAppVersion = "0";
                        _response.AmountDiscounted = "0";
                        _response.DiscountAmount = "0";
                        _response.IrSysTextStr = " ";
                        _response.TextStr = " ";
                        _response.Percent = "0";
                        int num55 = buffer.Length - num54;

                        // Tagged fields are read only from Sale and the two special payment
                        // replies, and only while more than the 8 trailing bytes remain. Each one
                        // is a BCD tag byte, a 2-byte BCD length and the value. Tag 1 is the POS
                        // app version, tag 2 the discount block, and tag 3 text converted by
                        // clsIranSytemToUnicode.
                        if (num55 > 8 && ((_response.msgTyp == MsgType.Sale | _response.msgTyp == MsgType.SpecialPayment) | _response.msgTyp == MsgType.SpecialPaymentWithID))
                        {
                            while (num55 > 8)
                            {
                                if (num55 > 3)
                                {
                                    string str11 = bcd2str(new byte[] { buffer[num54] });
                                    int num56 = num54 + 1;
                                    int num57 = int.Parse(bcd2str(new byte[] { buffer[num56], buffer[num56 + 1] }));
                                    num54 = num56 + 2;

                                    switch (int.Parse(str11))
                                    {
                                        case 1:
                                            if (num57 > 0)
                                            {
                                                _response.POSAppVersion = encoding.GetString(buffer, num54, num57);
                                            }
                                            num54 += num57;
                                            break;

                                        // Tag 2 with a length over 12 holds 6 BCD bytes of the
                                        // amount before discount, 6 of the discount and one flag
                                        // byte, and the cursor moves past those 13 bytes. With
                                        // flag 1, Percent = round(discount × 100 / amount): 5000
                                        // off 100000 gives 5. A zero amount makes the division
                                        // throw, so the parse returns -1. A length of 12 or less
                                        // is skipped whole.
                                        case 2:
                                            {
                                                byte[] bufferCB = new byte[6];
                                                byte[] bufferDB = new byte[6];
                                                if (num57 > 12)
                                                {
                                                    memcpy(bufferCB, buffer, num54, 6);
                                                    int srcArrayPos2 = num54 + 6;
                                                    memcpy(bufferDB, buffer, srcArrayPos2, 6);
                                                    int num58 = srcArrayPos2 + 6;
                                                    byte num59 = buffer[num58];
                                                    num54 = num58 + 1;
                                                    _response.DiscountAmount = bcd2str(bufferDB);
                                                    _response.AmountDiscounted = bcd2str(bufferCB);
                                                    if (num59 == 1)
                                                    {
                                                        decimal percent = Math.Round(decimal.Divide(decimal.Multiply(decimal.Parse(_response.DiscountAmount), 100m), decimal.Parse(_response.AmountDiscounted)));
                                                        _response.Percent = percent.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    num54 += num57;
                                                }
                                            }
                                            break;

                                        // Tag 3 keeps the raw bytes as IrSysTextStr and a
                                        // converted copy in TextStr. A conversion failure is
                                        // caught here, so the rest of the parse still completes.
                                        case 3:
                                            if (num57 > 0)
                                            {
                                                _response.IrSysTextStr = encoding.GetString(buffer, num54, num57);
                                                try
                                                {
                                                    _response.TextStr = new clsIranSytemToUnicode().ConvertToUTF(buffer.Skip(num54).ToArray(), num57);
                                                }
                                                catch (Exception exception1)
                                                {
                                                    TextLog(exception1);
                                                }
                                            }
                                            num54 += num57;
                                            break;
                                    }
                                }

                                num55 = buffer.Length - num54;
                            }
                        }
                    }
                    else
                    {
                        // This branch stores oldResponse as the text of the bool, "True" or
                        // "False".
                        _cresponse.oldResponse = (num32 == 1).ToString();
                        _cresponse.BankingAppName = encoding.GetString(buffer, index1, 12);
                        int num7 = index1 + 12;
                        string str12 = encoding.GetString(buffer, num7, 4);

                        if (str12 == "0200") _cresponse.msgTyp = MsgType.Sale;
                        else if (str12 == "0231") _cresponse.msgTyp = MsgType.BalanceInquiry;
                        else if (str12 == "0217") _cresponse.msgTyp = MsgType.BillPayment;
                        else if (str12 == "0220") _cresponse.msgTyp = MsgType.SpecialPayment;
                        else if (str12 == "0230") _cresponse.msgTyp = MsgType.SpecialPaymentWithID;
                        else if (str12 == "0300") _cresponse.msgTyp = MsgType.Cancelation;
                        else if (str12 == "0100") _cresponse.msgTyp = MsgType.ACK;
                        else if (str12 == "0500") _cresponse.msgTyp = MsgType.StanReq;
                        else
                        {
                            return -1;
                        }

                        int num8 = num7 + 4;
                        _cresponse.AppResponseCode = encoding.GetString(buffer, num8, 2);
                        int endPos = num8 + 2;
                        _cresponse.SwitchResponseCode = encoding.GetString(buffer, endPos, 2);
                        int StartPos = endPos + 2;

                        if ((str12 == "0100") || (str12 == "0300"))
                        {
                            return 0;
                        }

                        _cresponse.TerminalID = encoding.GetString(buffer, StartPos, 8);
                        endPos = StartPos + 8;
                        _cresponse.Amount = encoding.GetString(buffer, endPos, 12);
                        endPos += 12;
                        _cresponse.STAN = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        _cresponse.PAN = encoding.GetString(buffer, endPos, 19);
                        endPos += 19;
                        _cresponse.Timee = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        _cresponse.Datee = encoding.GetString(buffer, endPos, 8);
                        endPos += 8;
                        _cresponse.SystemTraceNumber = encoding.GetString(buffer, endPos, 12);
                        endPos += 12;
                        _cresponse.ApprovalCode = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        string addStr = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                        endPos += 2;
                        int num18 = Convert.ToInt16(addStr);

                        if (num18 != 0)
                        {
                            if (_cresponse.msgTyp == MsgType.BillPayment)
                            {
                                string addLenStr = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                                int start = endPos + 2;
                                int len = Convert.ToInt16(addLenStr);
                                _cresponse.BillPaidDate = encoding.GetString(buffer, start, len);
                                endPos = start + len;
                            }
                            else if (_cresponse.msgTyp == MsgType.SpecialPayment)
                            {
                                string addLenStr = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                                int start = endPos + 2;
                                int len = Convert.ToInt16(addLenStr);
                                _cresponse.PaymentCode = encoding.GetString(buffer, start, len);
                                endPos = start + len;
                            }
                            else if (_cresponse.msgTyp == MsgType.Sale && _crequest.MultiAccEnable)
                            {
                                addBuffer = new byte[num18];
                                int maxOffset = num18 - 1;
                                for (int addOffset = 0; addOffset <= maxOffset; addOffset++)
                                {
                                    addBuffer[addOffset] = buffer[addOffset + endPos];
                                }
                                endPos += num18;
                            }
                        }

                        _cresponse.POSSerialNo = encoding.GetString(buffer, endPos, 12);
                        StartPos = endPos + 12;
                        _cresponse.POSAppVersion = "0";
                        _cresponse.AmountDiscounted = "0";
                        _cresponse.DiscountAmount = "0";
                        _cresponse.IrSysTextStr = " ";
                        _cresponse.TextStr = " ";
                        _cresponse.Percent = "0";
                        int num25x = buffer.Length - StartPos;

                        if (num25x > 8 && ((_cresponse.msgTyp == MsgType.Sale | _cresponse.msgTyp == MsgType.SpecialPayment) | _cresponse.msgTyp == MsgType.SpecialPaymentWithID))
                        {
                            // This loop differs from the withClass 0 loop. It needs more than 10
                            // bytes left, and any tag other than 1 or 2 ends the loop (after tag 3
                            // is stored), so later tags are not read.
                            while (num25x > 10 && (num25x > 3))
                            {
                                string stringTag = bcd2str(new byte[] { buffer[StartPos] });
                                int num26x = StartPos + 1;
                                int len2 = int.Parse(bcd2str(new byte[] { buffer[num26x], buffer[num26x + 1] }));
                                int srcArrayPos2 = num26x + 2;
                                int tagId = int.Parse(stringTag);

                                if (tagId == 1)
                                {
                                    if (len2 > 0)
                                    {
                                        _cresponse.POSAppVersion = encoding.GetString(buffer, srcArrayPos2, len2);
                                    }
                                    StartPos = srcArrayPos2 + len2;
                                }
                                else if (tagId == 2)
                                {
                                    byte[] bufferAB = new byte[6];
                                    byte[] bufferBB = new byte[6];
                                    if (len2 > 12)
                                    {
                                        memcpy(bufferAB, buffer, srcArrayPos2, 6);
                                        int num2 = srcArrayPos2 + 6;
                                        memcpy(bufferBB, buffer, num2, 6);
                                        int num3 = num2 + 6;
                                        byte num4 = buffer[num3];
                                        StartPos = num3 + 1;
                                        _cresponse.DiscountAmount = bcd2str(bufferBB);
                                        _cresponse.AmountDiscounted = bcd2str(bufferAB);
                                        if (num4 == 1)
                                        {
                                            decimal percent = Math.Round(decimal.Divide(decimal.Multiply(decimal.Parse(_cresponse.DiscountAmount), 100m), decimal.Parse(_cresponse.AmountDiscounted)));
                                            _cresponse.Percent = percent.ToString();
                                        }
                                    }
                                    else
                                    {
                                        StartPos = srcArrayPos2 + len2;
                                    }
                                }
                                else
                                {
                                    if (tagId == 3 && len2 > 0)
                                    {
                                        // bufferE is one byte longer than the text. The converter
                                        // here is given this copy rather than the rest of the
                                        // frame.
                                        byte[] bufferE = new byte[len2 + 1];
                                        memcpy(bufferE, buffer, srcArrayPos2, len2);
                                        _cresponse.IrSysTextStr = encoding.GetString(buffer, srcArrayPos2, len2);
                                        try
                                        {
                                            _cresponse.TextStr = new clsIranSytemToUnicode().ConvertToUTF(bufferE, len2);
                                        }
                                        catch (Exception exception)
                                        {
                                            TextLog(exception);
                                        }
                                    }
                                    break;
                                }

                                num25x = buffer.Length - StartPos;
                            }
                        }
                    }

                    // bufferLen now holds the reply length minus 8, replacing the length of the
                    // frame that was sent.
                    bufferLen = macBuffer.Length;
                }
                catch (Exception exception2)
                {
                    TextLog(exception2);
                    return -1;
                }

                if (withClass == 0)
                {
                    // Order matters here. The trace number is advanced on app code "00" before a
                    // non-"00" switch code turns the app code into "98", so a remapped reply still
                    // uses up the number.
                    if (_response.AppResponseCode == "00")
                    {
                        incrStan();
                    }
                    if (_response.AppResponseCode == "00" & _response.SwitchResponseCode != "00")
                    {
                        _response.AppResponseCode = "98";
                    }
                }
                else
                {
                    if (_cresponse.AppResponseCode == "00")
                    {
                        incrStan();
                    }
                    if (_cresponse.AppResponseCode == "00" & _cresponse.SwitchResponseCode != "00")
                    {
                        _cresponse.AppResponseCode = "98";
                    }
                }

                RetCode = 0;
            }
            catch (Exception exception3)
            {
                TextLog(exception3);
                // -21 marks a failure outside the field-reading block, such as the registry write
                // in incrStan.
                RetCode = -21;
            }
            return RetCode;
        }

        /// <summary>
        /// Same decoding as ParseMessage, applied to frames read by ethernetSendMessage. When the
        /// connection type is ETHERNET, every field starts two bytes later, with the bank name at 3
        /// to 14. This matches a buffer whose first three slots stay zero and whose message begins
        /// at index 3. Byte 0 is still read as the flag, so for such frames oldResponse comes out
        /// false.
        /// </summary>
        private int EthernetParseMessage(byte[] buffer, int withClass)
        {
            int RetCode;
            try
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                int MsgStartIndex = 0;
                if (com.ConnType == (int)clsCommunication.connectionType.ETHERNET)
                {
                    MsgStartIndex = 2;
                }

                if (buffer.Length <= 8)
                {
                    return -1;
                }

                // The 8-byte tail is counted from the end of the whole buffer, zero prefix slots
                // included.
                byte[] macBuffer = new byte[buffer.Length - 8];
                try
                {
                    int num30 = buffer.Length - 9;
                    for (int num31 = 0; num31 <= num30; num31++)
                    {
                        macBuffer[num31] = buffer[num31];
                    }

                    byte num32 = buffer[0];
                    int index1 = MsgStartIndex + 1;

                    if (withClass == 0)
                    {
                        _response.oldResponse = num32 == 1;
                        _response.BankingAppName = encoding.GetString(buffer, index1, 12);
                        int num33 = index1 + 12;
                        string str6 = encoding.GetString(buffer, num33, 4);

                        if (str6 == "0200") _response.msgTyp = MsgType.Sale;
                        else if (str6 == "0231") _response.msgTyp = MsgType.BalanceInquiry;
                        else if (str6 == "0217") _response.msgTyp = MsgType.BillPayment;
                        else if (str6 == "0220") _response.msgTyp = MsgType.SpecialPayment;
                        else if (str6 == "0230") _response.msgTyp = MsgType.SpecialPaymentWithID;
                        else if (str6 == "0300") _response.msgTyp = MsgType.Cancelation;
                        else if (str6 == "0100") _response.msgTyp = MsgType.ACK;
                        else if (str6 == "0500") _response.msgTyp = MsgType.StanReq;
                        else
                        {
                            return -1;
                        }

                        int num34 = num33 + 4;
                        _response.AppResponseCode = encoding.GetString(buffer, num34, 2);
                        int num35 = num34 + 2;
                        _response.SwitchResponseCode = encoding.GetString(buffer, num35, 2);
                        int num36 = num35 + 2;

                        if ((str6 == "0100") || (str6 == "0300"))
                        {
                            return 0;
                        }

                        _response.TerminalID = encoding.GetString(buffer, num36, 8);
                        int num37 = num36 + 8;
                        _response.Amount = encoding.GetString(buffer, num37, 12);
                        int num38 = num37 + 12;
                        _response.STAN = encoding.GetString(buffer, num38, 6);
                        int num39 = num38 + 6;
                        _response.PAN = encoding.GetString(buffer, num39, 19);
                        int num40 = num39 + 19;
                        _response.Timee = encoding.GetString(buffer, num40, 6);
                        int num41 = num40 + 6;
                        _response.Datee = encoding.GetString(buffer, num41, 8);
                        int num42 = num41 + 8;
                        _response.SystemTraceNumber = encoding.GetString(buffer, num42, 12);
                        int num43 = num42 + 12;
                        _response.ApprovalCode = encoding.GetString(buffer, num43, 6);
                        int num44 = num43 + 6;
                        string num46 = bcd2str(new byte[] { buffer[num44], buffer[num44 + 1] });
                        int num45 = num44 + 2;
                        int num47 = Convert.ToInt16(num46);

                        if (num47 != 0)
                        {
                            if (_response.msgTyp == MsgType.BillPayment)
                            {
                                string str9 = bcd2str(new byte[] { buffer[num45], buffer[num45 + 1] });
                                int num48 = num45 + 2;
                                int num49 = Convert.ToInt16(str9);
                                _response.BillPaidDate = encoding.GetString(buffer, num48, num49);
                                num45 = num48 + num49;
                            }
                            else if (_response.msgTyp == MsgType.SpecialPayment)
                            {
                                string str10 = bcd2str(new byte[] { buffer[num45], buffer[num45 + 1] });
                                int num50 = num45 + 2;
                                int num51 = Convert.ToInt16(str10);
                                _response.PaymentCode = encoding.GetString(buffer, num50, num51);
                                num45 = num50 + num51;
                            }
                            else if (_response.msgTyp == MsgType.Sale && _request.MultiAccEnable)
                            {
                                addBuffer = new byte[num47];
                                int num52 = num47 - 1;
                                for (int num53 = 0; num53 <= num52; num53++)
                                {
                                    addBuffer[num53] = buffer[num53 + num45];
                                }
                                num45 += num47;
                            }
                        }

                        _response.POSSerialNo = encoding.GetString(buffer, num45, 12);
                        int num54 = num45 + 12;
                        _response.POSAppVersion = "0";
                        _response.AmountDiscounted = "0";
                        _response.DiscountAmount = "0";
                        _response.IrSysTextStr = " ";
                        _response.TextStr = " ";
                        _response.Percent = "0";
                        int num55 = buffer.Length - num54;

                        if (num55 > 8 && ((_response.msgTyp == MsgType.Sale | _response.msgTyp == MsgType.SpecialPayment) | _response.msgTyp == MsgType.SpecialPaymentWithID))
                        {
                            while (num55 > 8)
                            {
                                if (num55 > 3)
                                {
                                    string str11 = bcd2str(new byte[] { buffer[num54] });
                                    int num56 = num54 + 1;
                                    int num57 = int.Parse(bcd2str(new byte[] { buffer[num56], buffer[num56 + 1] }));
                                    num54 = num56 + 2;

                                    switch (int.Parse(str11))
                                    {
                                        case 1:
                                            if (num57 > 0)
                                            {
                                                _response.POSAppVersion = encoding.GetString(buffer, num54, num57);
                                            }
                                            num54 += num57;
                                            break;

                                        case 2:
                                            {
                                                byte[] bufferCC = new byte[6];
                                                byte[] bufferDC = new byte[6];
                                                if (num57 > 12)
                                                {
                                                    memcpy(bufferCC, buffer, num54, 6);
                                                    int srcArrayPos2 = num54 + 6;
                                                    memcpy(bufferDC, buffer, srcArrayPos2, 6);
                                                    int num58 = srcArrayPos2 + 6;
                                                    byte num59 = buffer[num58];
                                                    num54 = num58 + 1;
                                                    _response.DiscountAmount = bcd2str(bufferDC);
                                                    _response.AmountDiscounted = bcd2str(bufferCC);
                                                    if (num59 == 1)
                                                    {
                                                        decimal percent = Math.Round(decimal.Divide(decimal.Multiply(decimal.Parse(_response.DiscountAmount), 100m), decimal.Parse(_response.AmountDiscounted)));
                                                        _response.Percent = percent.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    num54 += num57;
                                                }
                                            }
                                            break;

                                        case 3:
                                            if (num57 > 0)
                                            {
                                                _response.IrSysTextStr = encoding.GetString(buffer, num54, num57);
                                                try
                                                {
                                                    _response.TextStr = new clsIranSytemToUnicode().ConvertToUTF(buffer.Skip(num54).ToArray(), num57);
                                                }
                                                catch (Exception exception1)
                                                {
                                                    TextLog(exception1);
                                                }
                                            }
                                            num54 += num57;
                                            break;
                                    }
                                }

                                num55 = buffer.Length - num54;
                            }
                        }
                    }
                    else
                    {
                        _cresponse.oldResponse = (num32 == 1).ToString();
                        _cresponse.BankingAppName = encoding.GetString(buffer, index1, 12);
                        int num7 = index1 + 12;
                        string str12 = encoding.GetString(buffer, num7, 4);

                        if (str12 == "0200") _cresponse.msgTyp = MsgType.Sale;
                        else if (str12 == "0231") _cresponse.msgTyp = MsgType.BalanceInquiry;
                        else if (str12 == "0217") _cresponse.msgTyp = MsgType.BillPayment;
                        else if (str12 == "0220") _cresponse.msgTyp = MsgType.SpecialPayment;
                        else if (str12 == "0230") _cresponse.msgTyp = MsgType.SpecialPaymentWithID;
                        else if (str12 == "0300") _cresponse.msgTyp = MsgType.Cancelation;
                        else if (str12 == "0100") _cresponse.msgTyp = MsgType.ACK;
                        else if (str12 == "0500") _cresponse.msgTyp = MsgType.StanReq;
                        else
                        {
                            return -1;
                        }

                        int num8 = num7 + 4;
                        _cresponse.AppResponseCode = encoding.GetString(buffer, num8, 2);
                        int endPos = num8 + 2;
                        _cresponse.SwitchResponseCode = encoding.GetString(buffer, endPos, 2);
                        int StartPos = endPos + 2;

                        if ((str12 == "0100") || (str12 == "0300"))
                        {
                            return 0;
                        }

                        _cresponse.TerminalID = encoding.GetString(buffer, StartPos, 8);
                        endPos = StartPos + 8;
                        _cresponse.Amount = encoding.GetString(buffer, endPos, 12);
                        endPos += 12;
                        _cresponse.STAN = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        _cresponse.PAN = encoding.GetString(buffer, endPos, 19);
                        endPos += 19;
                        _cresponse.Timee = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        _cresponse.Datee = encoding.GetString(buffer, endPos, 8);
                        endPos += 8;
                        _cresponse.SystemTraceNumber = encoding.GetString(buffer, endPos, 12);
                        endPos += 12;
                        _cresponse.ApprovalCode = encoding.GetString(buffer, endPos, 6);
                        endPos += 6;
                        string addStr = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                        endPos += 2;
                        int num18 = Convert.ToInt16(addStr);

                        if (num18 != 0)
                        {
                            if (_cresponse.msgTyp == MsgType.BillPayment)
                            {
                                string addLenStr2 = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                                int start = endPos + 2;
                                int len = Convert.ToInt16(addLenStr2);
                                _cresponse.BillPaidDate = encoding.GetString(buffer, start, len);
                                endPos = start + len;
                            }
                            else if (_cresponse.msgTyp == MsgType.SpecialPayment)
                            {
                                string addLenStr3 = bcd2str(new byte[] { buffer[endPos], buffer[endPos + 1] });
                                int start = endPos + 2;
                                int len = Convert.ToInt16(addLenStr3);
                                _cresponse.PaymentCode = encoding.GetString(buffer, start, len);
                                endPos = start + len;
                            }
                            else if (_cresponse.msgTyp == MsgType.Sale && _crequest.MultiAccEnable)
                            {
                                addBuffer = new byte[num18];
                                int maxOffset = num18 - 1;
                                for (int addOffset = 0; addOffset <= maxOffset; addOffset++)
                                {
                                    addBuffer[addOffset] = buffer[addOffset + endPos];
                                }
                                endPos += num18;
                            }
                        }

                        _cresponse.POSSerialNo = encoding.GetString(buffer, endPos, 12);
                        StartPos = endPos + 12;
                        _cresponse.POSAppVersion = "0";
                        _cresponse.AmountDiscounted = "0";
                        _cresponse.DiscountAmount = "0";
                        _cresponse.IrSysTextStr = " ";
                        _cresponse.TextStr = " ";
                        _cresponse.Percent = "0";
                        int num25x = buffer.Length - StartPos;

                        if (num25x > 8 && ((_cresponse.msgTyp == MsgType.Sale | _cresponse.msgTyp == MsgType.SpecialPayment) | _cresponse.msgTyp == MsgType.SpecialPaymentWithID))
                        {
                            while (num25x > 10 && (num25x > 3))
                            {
                                string stringTag = bcd2str(new byte[] { buffer[StartPos] });
                                int num26x = StartPos + 1;
                                int len2 = int.Parse(bcd2str(new byte[] { buffer[num26x], buffer[num26x + 1] }));
                                int srcArrayPos2 = num26x + 2;
                                int tagId = int.Parse(stringTag);

                                if (tagId == 1)
                                {
                                    if (len2 > 0)
                                    {
                                        _cresponse.POSAppVersion = encoding.GetString(buffer, srcArrayPos2, len2);
                                    }
                                    StartPos = srcArrayPos2 + len2;
                                }
                                else if (tagId == 2)
                                {
                                    byte[] bufferAC = new byte[6];
                                    byte[] bufferBC = new byte[6];
                                    if (len2 > 12)
                                    {
                                        memcpy(bufferAC, buffer, srcArrayPos2, 6);
                                        int num2 = srcArrayPos2 + 6;
                                        memcpy(bufferBC, buffer, num2, 6);
                                        int num3 = num2 + 6;
                                        byte num4 = buffer[num3];
                                        StartPos = num3 + 1;
                                        _cresponse.DiscountAmount = bcd2str(bufferBC);
                                        _cresponse.AmountDiscounted = bcd2str(bufferAC);
                                        if (num4 == 1)
                                        {
                                            decimal percent = Math.Round(decimal.Divide(decimal.Multiply(decimal.Parse(_cresponse.DiscountAmount), 100m), decimal.Parse(_cresponse.AmountDiscounted)));
                                            _cresponse.Percent = percent.ToString();
                                        }
                                    }
                                    else
                                    {
                                        StartPos = srcArrayPos2 + len2;
                                    }
                                }
                                else
                                {
                                    if (tagId == 3 && len2 > 0)
                                    {
                                        byte[] bufferE = new byte[len2 + 1];
                                        memcpy(bufferE, buffer, srcArrayPos2, len2);
                                        _cresponse.IrSysTextStr = encoding.GetString(buffer, srcArrayPos2, len2);
                                        try
                                        {
                                            _cresponse.TextStr = new clsIranSytemToUnicode().ConvertToUTF(bufferE, len2);
                                        }
                                        catch (Exception exception)
                                        {
                                            TextLog(exception);
                                        }
                                    }
                                    break;
                                }

                                num25x = buffer.Length - StartPos;
                            }
                        }
                    }

                    bufferLen = macBuffer.Length;
                }
                catch (Exception exception2)
                {
                    TextLog(exception2);
                    return -1;
                }

                if (withClass == 0)
                {
                    if (_response.AppResponseCode == "00")
                    {
                        incrStan();
                    }
                    if (_response.AppResponseCode == "00" & _response.SwitchResponseCode != "00")
                    {
                        _response.AppResponseCode = "98";
                    }
                }
                else
                {
                    if (_cresponse.AppResponseCode == "00")
                    {
                        incrStan();
                    }
                    if (_cresponse.AppResponseCode == "00" & _cresponse.SwitchResponseCode != "00")
                    {
                        _cresponse.AppResponseCode = "98";
                    }
                }

                RetCode = 0;
            }
            catch (Exception exception3)
            {
                TextLog(exception3);
                RetCode = -21;
            }
            return RetCode;
        }

        private string byte2str(byte[] buf)
        {
            string text = "";
            foreach (byte num in buf)
            {
                text = text + $"{num:X} ";
            }
            return text;
        }

        /// <summary>
        /// Overwrites the request selected by withClass with a Cancelation whose terminal ID and
        /// amount are "0". It then builds the 16 header bytes with no MAC and sends them without
        /// waiting for a reply. Returns -1 if the build fails, -2 if the serial port is not open, 0
        /// once the bytes are handed to com.send, or, on TCP, whatever com.ethernetSendMessage
        /// returns. The original request values and bufOrg are lost.
        /// </summary>
        public int CancelMessage(int withClass)
        {
            if (withClass == 0)
            {
                _request.msgTyp = MsgType.Cancelation;
                _request.terminalID = "0";
                _request.amount = "0";
                _request.printStr = " ";
            }
            else
            {
                _crequest.msgTyp = MsgType.Cancelation;
                _crequest.terminalID = "0";
                _crequest.amount = "0";
                _crequest.printStr = " ";
            }
            if (CreateMessage(withClass) < 0)
            {
                return -1;
            }
            else if (com.ConnType == (int)clsCommunication.connectionType.COM_USB)
            {
                if (!com.srPort.IsOpen)
                {
                    com.srPort.Open();
                }
                TextLog(new Exception(Encoding.UTF8.GetString(bufOrg)));
                if (com.srPort.IsOpen)
                {
                    // bufferLen is the cancel frame's length, set by the CreateMessage call above.
                    com.send(bufOrg, bufferLen);
                    return 0;
                }
                else
                {
                    return -2;
                }
            }
            else
            {
                return com.ethernetSendMessage(bufOrg);
            }
        }

        private void TextLog(Exception ex)
        {
        }

        /// <summary>
        /// Appends a timestamped entry to a log file in the process's working directory, opening
        /// and closing the file on every call. Any failure is swallowed after the listener is
        /// closed.
        /// </summary>
        private void TextLog(string info)
        {
            TextWriterTraceListener traceListener = null;
            try
            {
                traceListener = new TextWriterTraceListener("MelradorPcPos.log");
                traceListener.WriteLine("Time: " + DateTime.Now);
                traceListener.WriteLine("Info Log \r\n " + info);
                traceListener.WriteLine("\r\n");
                traceListener.WriteLine("////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////");
                traceListener.Flush();
                traceListener.Close();
            }
            catch (Exception)
            {
                if (traceListener != null)
                {
                    traceListener.Close();
                }
            }
        }

        /// <summary>
        /// Blocks until the exchange ends and returns its outcome. Returns 57 when
        /// PreventTransaction blocks the send, -1 when the frame cannot be built, -2 when the
        /// serial port does not open or TCP throws, 5 on timeout and 2 on a "receive error" reply.
        /// Otherwise it returns cresponse's numeric app response code when there is one. Exceptions
        /// are logged, the serial port is torn down, and the exception is thrown again.
        /// </summary>
        public int SendMessage(int withClass)
        {
            if (PreventTransaction())
            {
                return SwitchPreventTransactionCode;
            }

            sendResult = 1000;
            try
            {
                // Fresh state for this exchange: both wait flags down, the receive count at 0 and
                // a new cresponse, so a reply from an earlier call cannot satisfy this one.
                RecievedDataFlag = false;
                TimerTick = false;
                recievedLenght = 0;
                _cresponse = new clsresponses();
                if (CreateMessage(withClass) < 0)
                {
                    sendResult = -1;
                }
                else if (com.ConnType == (int)clsCommunication.connectionType.COM_USB)
                {
                    TextLog("sended data \r\n" + Encoding.UTF8.GetString(bufOrg));
                    // The port is created and the handler subscribed only when no port exists; the
                    // handler is unsubscribed at the end of every call.
                    if (com.srPort == null)
                    {
                        com.ConstructSrPort();
                        com.srPort.DataReceived += new SerialDataReceivedEventHandler(SrPort_DataReceived);
                    }
                    if (!com.srPort.IsOpen)
                    {
                        com.srPort.Open();
                    }
                    if (com.srPort.IsOpen)
                    {
                        // com.send is given bufferLen, the length of the frame just built.
                        com.send(bufOrg, bufferLen);
                    }
                    else
                    {
                        sendResult = -2;
                    }
                }
                else
                {
                    // The TCP path sends, waits and parses inside ethernetSendMessage, so the
                    // serial wait below is skipped.
                    sendResult = ethernetSendMessage(bufOrg);
                }

                // Read before the wait because a timeout calls CancelMessage, which rewrites the
                // request amount to zeros; this value is written back into cresponse.Amount
                // afterwards. It is read from crequest even when withClass is 0.
                string amount = crequest.amount;
                if (com.ConnType == (int)clsCommunication.connectionType.COM_USB && sendResult >= 0)
                {
                    DateTime now = DateTime.Now;
                    // Polls without sleeping. The loop ends once the handler sets RecievedDataFlag
                    // or TimerTick, or once CancelTimeout seconds have passed; in that case it
                    // sends a cancel frame, records 5 and raises TimerTick itself.
                    while (true)
                    {
                        if (!TimerTick || !RecievedDataFlag)
                        {
                            if ((DateTime.Now - now).TotalSeconds >= CancelTimeout)
                            {
                                CancelMessage(withClass);
                                sendResult = 5;
                                TimerTick = true;
                            }
                        }
                        if (TimerTick || RecievedDataFlag)
                        {
                            break;
                        }
                    }
                }

                // A numeric app response code replaces sendResult, so "00" returns 0 and a
                // remapped reply returns 98, while a timeout keeps 5. For withClass 0 the reply
                // was parsed into response, so this line reads the clsresponses created at the
                // start of the call.
                if ((sendResult != 5) && int.TryParse(cresponse.AppResponseCode, out int appResponseCode))
                {
                    sendResult = appResponseCode;
                }

                cresponse.Amount = amount;
                RecievedDataFlag = false;
                TimerTick = false;
                // This unsubscribe pairs with the subscription made when the port was created;
                // com.DestructSrPort then handles the port itself.
                if (com.srPort != null)
                {
                    com.srPort.DataReceived -= new SerialDataReceivedEventHandler(SrPort_DataReceived);
                    com.DestructSrPort();
                }
                return sendResult;
            }
            catch (Exception exception1)
            {
                TextLog(exception1.Message);
                if (com.srPort != null)
                {
                    // On failure, the port's buffers are discarded, the handler removed, and the
                    // port closed and dropped, so the next call builds a new port.
                    if (com.srPort.IsOpen)
                    {
                        com.srPort.DiscardInBuffer();
                        com.srPort.DiscardOutBuffer();
                    }
                    com.srPort.DataReceived -= new SerialDataReceivedEventHandler(SrPort_DataReceived);
                    com.srPort.Close();
                    com.srPort = null;
                }
                throw exception1;
            }
        }

        /// <summary>
        /// Parses the serial bytes gathered so far, but only when their count is 113, 129 or more
        /// than 129. Any other count returns 100, so the caller keeps gathering. The copy holds
        /// exactly recievedLenght bytes. For other connection types the bytes come from
        /// com.ethernetRecieveMessage, but the gathered count still decides whether a parse
        /// happens. Exceptions are logged and also return 100, and a null source returns -1.
        /// </summary>
        public int ReceiveMessage(int withClass)
        {
            int num = 100;
            try
            {
                TempData = new byte[recievedLenght];
                for (int offset = 0; offset <= recievedLenght - 1; offset++)
                {
                    TempData[offset] = RecievedData[offset];
                }
                byte[] recievedData = (com.ConnType == (int)clsCommunication.connectionType.COM_USB) ? TempData : com.ethernetRecieveMessage();
                if (recievedData == null)
                {
                    return -1;
                }
                if ((recievedLenght == 113 || recievedLenght == 129) | (recievedLenght > 129))
                {
                    num = ParseMessage(recievedData, WClass);
                }
            }
            catch (TimeoutException exception1)
            {
                TextLog(exception1);
            }
            catch (Exception exception2)
            {
                TextLog(exception2);
            }
            return num;
        }

        /// <summary>
        /// Opens a new TCP connection to com.IPAddress and com.IPPort, writes msg and reads the
        /// reply one byte at a time on the calling thread. Leading zero bytes are skipped and the
        /// next three bytes are an ASCII length; "120", for example, makes a 123-slot buffer whose
        /// message bytes start at slot 3. Returns 0 after a successful parse, 2 on a "receive
        /// error" reply and 5 on timeout. Returns -1 if not connected or never parsed, and -2 on
        /// any exception.
        /// </summary>
        public int ethernetSendMessage(byte[] msg)
        {
            sendResult = -1;
            byte[] RecievedBytes = null;
            TcpClient Client = new TcpClient();
            int EthrecievedBytesLen = 0;
            int MsgLen = -1;
            byte[] len = new byte[3];

            try
            {
                // Connect blocks until it succeeds or throws. A throw lands in the catch and gives
                // -2, as does a length prefix that is not a number.
                Client.Connect(com.IPAddress, com.IPPort);
                NetworkStream ns = Client.GetStream();
                if (Client.Connected)
                {
                    ns.Write(msg, 0, msg.Length);
                    byte recieved = 0;
                    DateTime now = DateTime.Now;
                    while (true)
                    {
                        if (ns.DataAvailable)
                        {
                            recieved = (byte)ns.ReadByte();
                            // A zero byte that arrives before the length is known is dropped
                            // without advancing the count.
                            if (recieved == 0 && MsgLen == -1)
                            {
                                continue;
                            }
                            if (EthrecievedBytesLen < 3)
                            {
                                if (recieved != 0)
                                {
                                    len[EthrecievedBytesLen] = recieved;
                                }
                            }
                            if (EthrecievedBytesLen == 3)
                            {
                                if (MsgLen == -1)
                                {
                                    // The length is parsed when the fourth byte arrives, and that
                                    // byte is then stored at index 3.
                                    MsgLen = int.Parse(new ASCIIEncoding().GetString(len, 0, 3));
                                }
                            }
                            if (MsgLen != -1)
                            {
                                if (RecievedBytes == null)
                                {
                                    RecievedBytes = new byte[MsgLen + 3];
                                }
                                RecievedBytes[EthrecievedBytesLen] = recieved;
                                // After every byte, the whole buffer is decoded and searched for
                                // the error text, ignoring case.
                                if ((RecievedBytes != null) && new UTF8Encoding().GetString(RecievedBytes).ToLower().Contains("receive error"))
                                {
                                    RecievedDataFlag = true;
                                    TimerTick = true;
                                    sendResult = 2;
                                    Client.Close();
                                    return sendResult;
                                }
                                // A parse is tried once, when the count reaches MsgLen. If it
                                // fails, reading continues until the count reaches MsgLen + 2, the
                                // last slot, and the loop ends with sendResult still -1.
                                if ((EthrecievedBytesLen == MsgLen) && (EthernetParseMessage(RecievedBytes, WClass) == 0))
                                {
                                    TextLog("received: \r\n" + Encoding.UTF8.GetString(RecievedBytes));
                                    if (cresponse != null && !string.IsNullOrEmpty(cresponse.AppResponseCode))
                                    {
                                        TextLog("app response code is: \r\n" + cresponse.AppResponseCode);
                                    }
                                    Client.Close();
                                    Client = null;
                                    sendResult = 0;
                                    break;
                                }
                                if (EthrecievedBytesLen == MsgLen + 2)
                                {
                                    Client.Close();
                                    break;
                                }
                            }
                            EthrecievedBytesLen += 1;
                        }
                        else if (CancelTimeout > 0 && (DateTime.Now - now).TotalSeconds >= CancelTimeout)
                        {
                            // The timeout is checked only while no data is waiting and only when
                            // CancelTimeout is above 0. With CancelTimeout at 0 or below, a silent
                            // peer keeps this loop spinning.
                            Client.Close();
                            sendResult = 5;
                            break;
                        }
                    }
                    EthrecievedBytesLen = 0;
                    RecievedBytes = null;
                    TimerTick = false;
                }
                else
                {
                    sendResult = -1;
                }
            }
            catch (Exception)
            {
                TimerTick = false;
                try
                {
                    if (Client != null)
                    {
                        Client.Close();
                        Client = null;
                    }
                }
                catch
                {
                }
                sendResult = -2;
            }

            return sendResult;
        }

        /// <summary>
        /// Returns true when the flag is set and the local time lies strictly between the start and
        /// end times; before returning, it fills cresponse with a ready-made refusal. With the
        /// defaults, 23:50 blocks, while exactly 23:45:00 and any time from 23:59:59 on do not. A
        /// window whose start is later than its end never matches, so a window cannot span
        /// midnight. The refusal reads _crequest whatever withClass the send uses.
        /// </summary>
        private bool PreventTransaction()
        {
            if (ShouldPreventTransaction.HasValue && ShouldPreventTransaction.Value)
            {
                TimeSpan currentTime = DateTime.Now.TimeOfDay;
                if (PreventTransactionStartTime.HasValue && PreventTransactionEndTime.HasValue)
                {
                    if (PreventTransactionStartTime.Value < currentTime && currentTime < PreventTransactionEndTime.Value)
                    {
                        currentTime = DateTime.Now.TimeOfDay;
                        cresponse._Amount = _crequest.amount;
                        cresponse._msgTyp = _crequest.msgTyp;
                        cresponse.AppResponseCode = PosPreventTransactionCode.ToString();
                        cresponse.SwitchResponseCode = SwitchPreventTransactionCode.ToString();
                        cresponse._Amount = _crequest.amount.PadLeft(12, '0');
                        // The date comes from Infrastructure.Utility.GetPersianDateString, and the
                        // time is written as six digits HHmmss, so 23:50:07 becomes "235007".
                        cresponse._Datee = Infrastructure.Utility.GetPersianDateString();
                        cresponse.Timee = currentTime.Hours.ToString().PadLeft(2, '0')
                            + currentTime.Minutes.ToString().PadLeft(2, '0')
                            + currentTime.Seconds.ToString().PadLeft(2, '0');
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
