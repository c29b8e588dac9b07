// A sale over Ethernet: Sale.exe HOST PORT TERMINALID AMOUNT [TEXT]
using System;
using MIREREN;

namespace Sale
{
    /// <summary>
    /// Runs one sale from the command line: it takes the host, port, terminal ID, amount and
    /// optional text from the arguments, sends the request and prints the fields of the reply.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// If fewer than four arguments are given, the args indexing throws
        /// IndexOutOfRangeException, and a port that is not an integer makes int.Parse throw
        /// FormatException.
        /// </summary>
        public static void Main(string[] args)
        {
            new clsCommunication { ConnType = 1, IPAddress = args[0], IPPort = int.Parse(args[1]) };
            clsMessage message = new clsMessage();
            message.crequest.msgTyp = clsMessage.MsgType.Sale;
            message.crequest.terminalID = args[2];
            message.crequest.amount = args[3];
            // The fifth argument is optional, and printStr stays null when it is absent.
            message.crequest.printStr = args.Length > 4 ? args[4] : null;

            // The return code of SendMessage is printed first, and the reply fields are then read
            // from message.cresponse.
            Console.WriteLine("return code: " + message.SendMessage(1));
            clsresponses response = message.cresponse;
            Console.WriteLine("app response code: " + response.AppResponseCode + ", switch response code: " + response.SwitchResponseCode);
            Console.WriteLine("terminal: " + response.TerminalID + ", amount: " + response.Amount + ", STAN: " + response.STAN);
            Console.WriteLine("PAN: " + response.PAN + ", reference number: " + response.SystemTraceNumber + ", approval code: " + response.ApprovalCode);
            Console.WriteLine("serial: " + response.POSSerialNo + ", date: " + response.Datee + ", time: " + response.Timee);
            Console.WriteLine("text: " + response.TextStr);
        }
    }
}
