/*
 * Holds the fields of one reply as public strings. These include the response codes, terminal ID,
 * amount, STAN, PAN, date and time, approval code, discount figures, text and app version. Program
 * reads them from message.cresponse after SendMessage.
 */
namespace MIREREN
{
    public class clsresponses
    {
        public string BankingAppName;
        /// <summary>
        /// This is the backing field of msgTyp. It is public, so it can also be written directly.
        /// </summary>
        public clsMessage.MsgType _msgTyp;
        public string AppResponseCode;
        public string SwitchResponseCode;
        public string TerminalID;
        public string _Amount;
        public string STAN;
        public string PAN;
        public string Timee;
        public string _Datee;
        public string SystemTraceNumber;
        public string ApprovalCode;
        public string BillPaidDate;
        public string oldResponse;
        public string PaymentCode;
        public string POSSerialNo;
        public string AmountDiscounted;
        public string DiscountAmount;
        public string Percent;
        public string IrSysTextStr;
        public string TextStr;
        public string POSAppVersion;

        /// <summary>
        /// The properties msgTyp, Amount and Datee only pass values through to the public fields
        /// _msgTyp, _Amount and _Datee. Writing either name therefore changes the same value.
        /// </summary>
        public clsMessage.MsgType msgTyp
        {
            get { return _msgTyp; }
            set { _msgTyp = value; }
        }

        public string Amount
        {
            get { return _Amount; }
            set { _Amount = value; }
        }

        public string Datee
        {
            get { return _Datee; }
            set { _Datee = value; }
        }
    }
}
