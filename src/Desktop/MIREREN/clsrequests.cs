/*
 * Holds the fields of one request: its message type, terminal ID, amount, optional print text,
 * bill and payment IDs, bank ID, and the flagged multi-account, table-version and POS serial data.
 * All of them are public fields that the caller sets before sending.
 */
namespace MIREREN
{
    public class clsrequests
    {
        public clsMessage.MsgType msgTyp;
        public string terminalID;
        public string amount;
        public string printStr;
        public string billID;
        public string paymentID;
        public string spServiceID;
        public int bankId;
        public bool MultiAccEnable;
        public string MultiAccData;
        public bool MultiAccTableVer;
        public string MultiAccTableVerData;
        public bool POSSerialEnable;
        public string POSSerialData;
    }
}
