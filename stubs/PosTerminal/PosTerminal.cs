// Stand-in for the PC-POS card terminal, a device that can't be had here. It is no terminal: it keeps one card
// balance, approves what that balance allows, and answers MIREREN's Ethernet requests over TCP on 127.0.0.1 in the
// layout that clsMessage writes and EthernetParseMessage reads.
// Start: PosTerminal.exe PORT [BALANCE]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class PosTerminal
    {
        private const string version = "1.0.0";
        /// <summary>
        /// Every answer carries this one fixed serial number, unlike a real terminal, which reports
        /// its own device serial.
        /// </summary>
        private const string serialNumber = "POS000000001";
        private static readonly string[] paying = { "0200", "0217", "0220", "0230" };
        private static readonly string[] known = { "0200", "0231", "0217", "0220", "0230", "0500" };

        private readonly TcpListener listener;
        private readonly TextWriter log;
        private long balance;
        private int reference;

        public PosTerminal(int port, long balance, TextWriter log)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.balance = balance;
            this.log = log;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            PosTerminal terminal = new PosTerminal(int.Parse(args[0]), args.Length > 1 ? long.Parse(args[1]) : 10000000, Console.Out);
            terminal.listener.Start();
            Console.WriteLine("PC-POS stand-in listening on 127.0.0.1:" + terminal.Port);
            terminal.Serve();
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] answer = Answer(Read(client, stream));
                        stream.Write(answer, 0, answer.Length);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        // The library writes a request in one Write: read until the client pauses.
        private static byte[] Read(TcpClient client, NetworkStream stream)
        {
            MemoryStream request = new MemoryStream();
            byte[] chunk = new byte[1024];
            do
            {
                int n = stream.Read(chunk, 0, chunk.Length);
                if (n == 0)
                {
                    break;
                }
                request.Write(chunk, 0, n);
            }
            while (client.Client.Poll(200000, SelectMode.SelectRead));
            return request.ToArray();
        }

        private byte[] Answer(byte[] request)
        {
            string type = request.Length >= 16 ? Ascii(request, 12, 4) : "";
            if (type == "0100" || type == "0300")
            {
                log.WriteLine(type + " -> 00");
                return Frame(request.Take(16).Concat(Ascii("0000")).ToArray());
            }
            try
            {
                if (known.Contains(type) && Mac(request, request.Length - 8, Key(request)).SequenceEqual(request.Skip(request.Length - 8)))
                {
                    return Frame(Approve(request, type));
                }
            }
            catch (Exception)
            {
            }
            log.WriteLine(type + " -> receive error");
            return Frame(Ascii("receive error"));
        }

        private byte[] Approve(byte[] request, string type)
        {
            string terminal = Ascii(request, 16, 8);
            long amount = long.Parse(Ascii(request, 24, 12));
            string stan = Ascii(request, 36, 6);
            int position = 42;
            byte[] printed = new byte[0];
            int printLength;
            if (int.TryParse(Ascii(request, 42, 3), out printLength))
            {
                printed = request.Skip(45).Take(printLength).ToArray();
                position = 45 + printLength;
            }
            else
            {
                position += 24;
            }
            byte[] additional = request.Skip(position + 2).Take(Bcd(request, position)).ToArray();

            string code = "00";
            if (paying.Contains(type) && amount > balance)
            {
                code = "51";
            }
            else if (paying.Contains(type))
            {
                balance -= amount;
            }
            else if (type == "0231")
            {
                amount = balance;
            }
            log.WriteLine(type + " terminal " + terminal + " amount " + amount + " stan " + stan + " -> " + code);

            byte[] answerData = new byte[0];
            if (type == "0217")
            {
                answerData = Field(Ascii(PersianDate()));
            }
            else if (type == "0220")
            {
                answerData = Field(Ascii(Ascii(additional, 2, Bcd(additional, 0)) + stan));
            }
            else if (type == "0200")
            {
                answerData = additional;
            }

            byte[] tags = new byte[0];
            if (type == "0200" || type == "0220" || type == "0230")
            {
                tags = new byte[] { 0x01 }.Concat(Field(Ascii(version))).ToArray();
                if (printed.Length > 0)
                {
                    tags = tags.Concat(new byte[] { 0x03 }).Concat(Field(printed)).ToArray();
                }
            }

            reference += 1;
            // Every answer names the same fixed masked card, unlike a real terminal, which reports
            // the card it actually read.
            byte[] body = Ascii(Ascii(request, 0, 16) + code + code + terminal + amount.ToString("000000000000") + stan
                    + "603799******1234".PadRight(19) + DateTime.Now.ToString("HHmmss") + PersianDate()
                    + reference.ToString("000000000000") + (code == "00" ? reference.ToString("000000") : "000000"))
                .Concat(Field(answerData)).Concat(Ascii(serialNumber)).Concat(tags).ToArray();
            return body.Concat(Mac(body, body.Length, Key(request))).ToArray();
        }

        // Key byte i is request[12 + the hex value of character i of the terminal id], which stands at byte 16.
        private static byte[] Key(byte[] request)
        {
            byte[] key = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                key[i] = request[12 + Convert.ToInt32(((char)request[16 + i]).ToString(), 16)];
            }
            return key;
        }

        // DES CBC-MAC with zero IV over the first len bytes, zero-padded to a multiple of 8.
        private static byte[] Mac(byte[] data, int len, byte[] key)
        {
            DES des = DES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key = key;
            ICryptoTransform encryptor = des.CreateEncryptor();
            byte[] block = new byte[8];
            byte[] mac = new byte[8];
            for (int offset = 0; offset < len; offset += 8)
            {
                for (int i = 0; i < 8; i++)
                {
                    block[i] = (byte)(mac[i] ^ (offset + i < len ? data[offset + i] : 0));
                }
                encryptor.TransformBlock(block, 0, 8, mac, 0);
            }
            return mac;
        }

        private static string PersianDate()
        {
            PersianCalendar calendar = new PersianCalendar();
            DateTime now = DateTime.Now;
            return calendar.GetYear(now).ToString("0000") + calendar.GetMonth(now).ToString("00") + calendar.GetDayOfMonth(now).ToString("00");
        }

        // A field with its length in front as two BCD bytes.
        private static byte[] Field(byte[] data)
        {
            string digits = data.Length.ToString("0000");
            return new[] { (byte)((digits[0] - '0') << 4 | (digits[1] - '0')), (byte)((digits[2] - '0') << 4 | (digits[3] - '0')) }
                .Concat(data).ToArray();
        }

        private static int Bcd(byte[] data, int offset)
        {
            return (data[offset] >> 4) * 1000 + (data[offset] & 15) * 100 + (data[offset + 1] >> 4) * 10 + (data[offset + 1] & 15);
        }

        private static byte[] Frame(byte[] body)
        {
            return Ascii(body.Length.ToString("000")).Concat(body).ToArray();
        }

        private static string Ascii(byte[] data, int offset, int count)
        {
            return Encoding.ASCII.GetString(data, offset, count);
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }
    }
}
