/*
 * Talks to an external device either over a serial port or over TCP, and is exposed to COM clients
 * through the nested dispatch interface. Port number, baud rate, IP address and IP port are kept
 * as values under a per-user registry key and reread on every get, while connection type and
 * timeout are static and so shared by every instance. On the serial path ConstructSrPort builds
 * the port from the registry, then open, send and close or DestructSrPort use it. On the TCP path
 * ethernetSendMessage connects on demand and sets the stream that ethernetRecieveMessage then
 * reads, so a send must come before each receive.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace MIREREN
{
    /// <summary>
    /// The three GUIDs here are repeated in the public constants and on the interface's Guid
    /// attribute, so all copies must change together or COM registration no longer matches.
    /// </summary>
    [ComClass("9d3ba75f-28a6-4b3e-9361-0947410b5dd5", "ba9644b6-ab60-43a1-b046-3fffb5aa3674", "3ae47138-9530-4782-b956-f5ed14d411df")]
    [Guid("9d3ba75f-28a6-4b3e-9361-0947410b5dd5")]
    [ClassInterface(ClassInterfaceType.None)]
    public class clsCommunication : clsCommunication._clsCommunication
    {
        public const string ClassId = "9d3ba75f-28a6-4b3e-9361-0947410b5dd5";

        public const string InterfaceId = "ba9644b6-ab60-43a1-b046-3fffb5aa3674";

        public const string EventsId = "3ae47138-9530-4782-b956-f5ed14d411df";

        private const string userRoot = "HKEY_CURRENT_USER";

        private const string subkey = "PCPOS_Settings";

        /// <summary>
        /// Registry.GetValue and SetValue need the full path including the hive name, which is why
        /// the root and subkey are joined here; SetValue creates the key if it does not exist.
        /// </summary>
        private const string keyName = "HKEY_CURRENT_USER\\PCPOS_Settings";

        /// <summary>
        /// These statics are shared by all instances, so setting ConnType or TimeOut on one object
        /// changes the behaviour of every other.
        /// </summary>
        private static int _TimeOut;

        /// <summary>
        /// Placed at index 0 of every serial reply built by comreceive_sub.
        /// </summary>
        private byte firstByte;

        private static int _IPPort;

        private static string _IPAddress;

        private static clsCommunication.connectionType _connectionType;

        /// <summary>
        /// Replaced by a new TcpClient whenever ethernetSendMessage finds it disconnected; stm is
        /// taken from it there and read by ethernetRecieveMessage.
        /// </summary>
        public TcpClient tc;

        public NetworkStream stm;

        public SerialPort srPort;

        private int port;

        private int buadrate;

        public byte[] bufOut;

        [Guid("ba9644b6-ab60-43a1-b046-3fffb5aa3674")]
        [ComVisible(true)]
        public interface _clsCommunication
        {
            [DispId(1)]
            int PortNumber { [DispId(1)] get; [DispId(1)] set; }

            [DispId(2)]
            int BaundRate { [DispId(2)] get; [DispId(2)] set; }

            [DispId(3)]
            int TimeOut { [DispId(3)] get; [DispId(3)] set; }

            [DispId(4)]
            int ConnType { [DispId(4)] get; [DispId(4)] set; }

            [DispId(5)]
            string IPAddress { [DispId(5)] get; [DispId(5)] set; }

            [DispId(6)]
            int IPPort { [DispId(6)] get; [DispId(6)] set; }

            [DispId(7)]
            int ethernetSendMessage(byte[] msg);

            [DispId(8)]
            byte[] ethernetRecieveMessage();

            [DispId(9)]
            bool open();

            [DispId(10)]
            void close(bool isExocurred = true);

            [DispId(11)]
            void send(byte[] buffer, int len);

            [DispId(13)]
            long GetNumberFromStringUsingSB(string theString);

            [DispId(14)]
            string[] getPorts();

            [DispId(15)]
            void DestructSrPort();

            [DispId(16)]
            void ConstructSrPort();
        }

        public enum connectionType
        {
            COM_USB,
            ETHERNET
        }

        public int PortNumber
        {
            get
            {
                // Setters store the value as a string and COMSetting stores it as an integer; the
                // conversion accepts either, and 1 is used when the value is absent.
                return Conversions.ToInteger(Registry.GetValue(keyName, "PortNumber", 1));
            }
            set
            {
                Registry.SetValue(keyName, "PortNumber", value.ToString());
            }
        }

        public int BaundRate
        {
            get
            {
                // The registry value name is spelled "BuadRate" in every reader and writer, so
                // changing it in one place alone loses the stored setting.
                return Conversions.ToInteger(Registry.GetValue(keyName, "BuadRate", 1));
            }
            set
            {
                Registry.SetValue(keyName, "BuadRate", value.ToString());
            }
        }

        public int TimeOut
        {
            get
            {
                return clsCommunication._TimeOut;
            }
            set
            {
                // Depends on ConnType being set first: for serial connections the stored timeout
                // is forced to 1 whatever value is passed.
                if (this.ConnType == (int)connectionType.COM_USB)
                {
                    clsCommunication._TimeOut = 1;
                }
                else
                {
                    clsCommunication._TimeOut = value;
                }
            }
        }

        public int ConnType
        {
            get
            {
                return (int)clsCommunication._connectionType;
            }
            set
            {
                // Cast without range check; open, close and send treat any value other than
                // COM_USB as the TCP path.
                clsCommunication._connectionType = (clsCommunication.connectionType)value;
            }
        }

        public string IPAddress
        {
            get
            {
                clsCommunication._IPAddress = Registry.GetValue(keyName, "IPAddress", "0.0.0.0").ToString();
                return clsCommunication._IPAddress;
            }
            set
            {
                clsCommunication._IPAddress = value;
                Registry.SetValue(keyName, "IPAddress", clsCommunication._IPAddress.ToString());
            }
        }

        public int IPPort
        {
            get
            {
                // A stored value that is not numeric makes Convert.ToInt32 throw FormatException.
                clsCommunication._IPPort = Convert.ToInt32(Registry.GetValue(keyName, "IPPort", 1).ToString());
                return clsCommunication._IPPort;
            }
            set
            {
                clsCommunication._IPPort = value;
                Registry.SetValue(keyName, "IPPort", clsCommunication._IPPort.ToString());
            }
        }

        public clsCommunication()
        {
            // GetValue yields null when the key is missing and the default -1 when only the value
            // is missing; either case writes the serial defaults, through late-bound VB
            // comparisons because the result is an object.
            if (Conversions.ToBoolean(Operators.OrObject(Operators.CompareObjectEqual(Registry.GetValue(keyName, "PortNumber", -1), null, false), Operators.CompareObjectEqual(Registry.GetValue(keyName, "PortNumber", -1), -1, false))))
            {
                clsCommunication.COMSetting();
            }
            // Created unconnected; ethernetSendMessage connects it when first used.
            this.tc = new TcpClient();
        }

        /// <summary>
        /// Skips the registry defaults and does not create the TcpClient.
        /// </summary>
        public clsCommunication(int i)
        {
        }

        public void ConstructSrPort()
        {
            // A stored PortNumber of 3 gives "COM3"; a missing baud rate falls back to 115200,
            // eight data bits, no parity, one stop bit.
            string portName = "COM" + Registry.GetValue(keyName, "PortNumber", 1).ToString();
            int baudRate = Conversions.ToInteger(Registry.GetValue(keyName, "BuadRate", 115200).ToString());
            this.srPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            this.srPort.WriteBufferSize = 4096;
            this.srPort.ReadBufferSize = 2048;
        }

        /// <summary>
        /// Buffers are discarded only while the port is open, and ObjectDisposedException is
        /// swallowed for a port already disposed by close; srPort ends null either way, so
        /// ConstructSrPort must run before the next open.
        /// </summary>
        public void DestructSrPort()
        {
            try
            {
                if (this.srPort != null)
                {
                    if (this.srPort.IsOpen)
                    {
                        this.srPort.DiscardInBuffer();
                        this.srPort.DiscardOutBuffer();
                    }
                    if (this.srPort.IsOpen)
                    {
                        this.srPort.Close();
                    }
                    this.srPort = null;
                }
            }
            catch (ObjectDisposedException)
            {
            }
            this.srPort = null;
        }

        public static void COMSetting()
        {
            // Written as integers, unlike the property setters which write strings; the getters
            // convert both forms.
            Registry.SetValue(keyName, "PortNumber", 1);
            Registry.SetValue(keyName, "BuadRate", 115200);
        }

        public int ethernetSendMessage(byte[] msg)
        {
            try
            {
                // Reconnect path: the old client is closed and a fresh one connects using the
                // address and port reread from the registry.
                if (this.tc.Client == null || !this.tc.Connected)
                {
                    this.tc.Close();
                    this.tc = new TcpClient();
                    this.tc.Connect(this.IPAddress, this.IPPort);
                }
                if (this.tc.Connected)
                {
                    this.stm = this.tc.GetStream();
                    this.stm.Write(msg, 0, msg.Length);
                    // Return codes: 0 written, -1 still not connected, -2 any exception including
                    // a failed connect, after which the client is closed.
                    return 0;
                }
                return -1;
            }
            catch (Exception)
            {
                this.tc.Close();
                return -2;
            }
        }

        public byte[] ethernetRecieveMessage()
        {
            // The reply is three ASCII digits giving the payload length, then the payload; reads
            // fill at most 512 of the 513 bytes.
            byte[] array = new byte[513];
            byte[] result = new byte[0];
            ASCIIEncoding encoding = new ASCIIEncoding();
            try
            {
                int count = 0;
                // Loops until the three header bytes are in and then until header plus payload are
                // in; for header "005" it stops once 8 bytes have arrived. A zero-byte read means
                // the peer closed and ends in the catch.
                while (count < 3 || count < int.Parse(encoding.GetString(array, 0, 3)) + 3)
                {
                    int read = this.stm.Read(array, count, 512 - count);
                    if (read == 0)
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                    count += read;
                }
                int num = int.Parse(encoding.GetString(array, 0, 3));
                // Sized one more than the payload, so for "005" the result has 6 bytes: bytes 3 to
                // 7 copied to indices 0 to 4 and the last left zero.
                result = new byte[num + 1];
                for (int i = 3; i <= num + 2; i++)
                {
                    result[i - 3] = array[i];
                }
                // The client is closed after every reply, so the next send always reconnects.
                this.tc.Close();
            }
            catch (Exception)
            {
                // On any failure, including a non-numeric header, the caller gets the empty array
                // from above.
                this.tc.Close();
            }
            return result;
        }

        public bool open()
        {
            bool result;
            try
            {
                // Does nothing for TCP and returns true; for serial, srPort must already exist
                // from ConstructSrPort, otherwise the exception makes the result false.
                if (this.ConnType == (int)connectionType.COM_USB && !this.srPort.IsOpen)
                {
                    this.srPort.WriteBufferSize = 4096;
                    this.srPort.ReadBufferSize = 2048;
                    this.srPort.Open();
                }
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public void close(bool isExocurred = true)
        {
            try
            {
                if (this.ConnType == (int)connectionType.COM_USB)
                {
                    // With isExocurred true the port is closed and disposed even when not open;
                    // afterwards ConstructSrPort is needed before the port can be used again.
                    if (this.srPort.IsOpen | isExocurred)
                    {
                        this.srPort.Close();
                        this.srPort.Dispose();
                    }
                }
                else if (this.tc.Connected)
                {
                    // Close(500) waits up to 500 ms for pending data before the stream is closed.
                    this.stm.Close(500);
                    this.tc.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void send(byte[] buffer, int len)
        {
            try
            {
                if (this.ConnType == (int)connectionType.COM_USB)
                {
                    // Unsent output is dropped before writing; on TCP nothing is sent. Any write
                    // failure closes and disposes the port.
                    this.srPort.DiscardOutBuffer();
                    this.srPort.Write(buffer, 0, len);
                }
            }
            catch (Exception)
            {
                this.close(true);
            }
        }

        private byte[] comreceive_sub()
        {
            try
            {
                // One slot per byte waiting plus firstByte at index 0: with 4 bytes pending the
                // result has 5 bytes. The array is also kept in the public bufOut field.
                int num = this.srPort.BytesToRead + 1;
                this.bufOut = new byte[num];
                this.bufOut[0] = this.firstByte;
                for (int i = 1; i < num; i++)
                {
                    // ReadByte returns -1 at end of stream, which overflows the checked cast, and
                    // the catch then yields the 14-byte array of ones.
                    this.bufOut[i] = checked((byte)this.srPort.ReadByte());
                }
            }
            catch (Exception)
            {
                this.bufOut = new byte[]
                {
                    1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
                    1, 1, 1, 1
                };
            }
            return this.bufOut;
        }

        public long GetNumberFromStringUsingSB(string theString)
        {
            // Keeps only digits, so "COM12" gives 12; a string without digits makes long.Parse
            // throw FormatException.
            StringBuilder stringBuilder = new StringBuilder(theString.Length);
            foreach (char c in theString)
            {
                if (char.IsDigit(c))
                {
                    stringBuilder.Append(c);
                }
            }
            return long.Parse(stringBuilder.ToString());
        }

        public string[] getPorts()
        {
            // Returns only the port numbers as strings, so ports COM1 and COM3 give "1" and "3".
            string[] array = new string[SerialPort.GetPortNames().Length];
            int num = 0;
            foreach (string theString in SerialPort.GetPortNames())
            {
                array[num] = this.GetNumberFromStringUsingSB(theString).ToString();
                num++;
            }
            return array;
        }
    }
}
