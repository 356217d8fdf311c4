// Stand-in for the CardPay library of Verifone/Printec terminals, which no registry serves.
// It simulates one terminal in the process: the members that VerifonePrintec and CommandBlock call,
// with answers computed from each request (sales, refunds, totals, settlement, host records).
namespace CardPay
{
    public class Param
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class Parameters : List<Param>
    {
    }

    public class PosApi
    {
        public enum Action
        {
            Ping,
            GetTerminalInfo,
            GetHostsNum,
            GetRecordData,
            SalesSaleS,
            SalesRefundS,
            SalesSettlement,
            SalesTotals,
            SalesPrintTotals,
            SalesPrintJournal,
            SalesSettlementCopy
        }

        public enum Response
        {
            ERROR = 0,
            CONFIRM = 1,
            DECLINE = 2,
            BREAK = 3,
            TIMEOUT = 4,
            MESSAGE = 5,
            REQUEST = 6,
            DONE = 7,
            KEEPALIVE = 8,
            WRONGMAC = 9
        }

        public const string POS_AMOUNT = "Amount";
        public const string POS_CURRENCY = "Currency";
        public const string POS_MERCHANT_ID = "MerchantId";
        public const string POS_TERMINAL_ID = "TerminalId";
        public const string POS_TRANS_ID = "TransId";
        public const string POS_TRANS_CODE = "TransCode";
        public const string POS_TRANS_RECEIPT = "TransReceipt";
        public const string POS_TRANS_APPROVAL = "TransApproval";
        public const string POS_DATE_TIME = "DateTime";
        public const string POS_CARD_PAN = "CardPan";
        public const string POS_CARD_EXPIRY = "CardExpiry";
        public const string POS_CARD_HOLDER = "CardHolder";
        public const string POS_CARD_PAYMENT_SYS = "CardPaymentSystem";
        public const string POS_CARD_EMV_AID = "CardEmvAid";
        public const string POS_BANK_ACQUIRER = "BankAcquirer";
        public const string POS_SOFT_VER = "SoftVersion";
        public const string POS_LICENSE = "License";
        public const string POS_SERIAL_NUMBER = "SerialNumber";
        public const string POS_DEBIT_NUMBER = "DebitNumber";
        public const string POS_DEBIT_AMOUNT = "DebitAmount";
        public const string POS_CREDIT_NUMBER = "CreditNumber";
        public const string POS_CREDIT_AMOUNT = "CreditAmount";
        public const string POS_CANCELLED_NUMBER = "CancelledNumber";
        public const string POS_CANCELLED_AMOUNT = "CancelledAmount";
        public const string POS_DATA = "Data";
        public const string POS_HOST_RECORD = "HostRecord";
        public const string POS_HOST_NAME = "HostName";
        public const string POS_MSG_BREAK = "MsgBreak";
        public const string POS_MSG_TITLE = "MsgTitle";
        public const string POS_MSG_BODY = "MsgBody";

        // The one simulated terminal, shared by every PosApi object of the process.
        private static readonly object terminalLock = new object();
        private static readonly string[][] hosts = { new[] { "1000001", "Main shop" }, new[] { "1000002", "Online shop" } };
        private static uint lastReceipt = 0;
        private static uint debitNumber = 0, debitAmount = 0, creditNumber = 0, creditAmount = 0;
        private static uint[] settled = new uint[4];

        private readonly Dictionary<string, string> request = new Dictionary<string, string>();
        private Parameters answer = new Parameters();
        private Response response = Response.ERROR;
        private bool opened = false;

        public bool posOpen(string path, string logName)
        {
            opened = !string.IsNullOrEmpty(path);
            return opened;
        }

        public void posClose()
        {
            opened = false;
        }

        public bool posSet(string name, string value)
        {
            request[name] = value ?? string.Empty;
            return true;
        }

        public bool posSend(Action action)
        {
            if (!opened)
                return false;
            lock (terminalLock)
            {
                answer = new Parameters();
                response = Execute(action);
            }
            request.Clear();
            return true;
        }

        public Response posReceive(int timeOut)
        {
            return response;
        }

        public Parameters posGetAll()
        {
            return answer;
        }

        private Response Execute(Action action)
        {
            switch (action)
            {
                case Action.Ping:
                    return Response.CONFIRM;
                case Action.GetTerminalInfo:
                    Add(POS_TERMINAL_ID, "VP000001");
                    Add(POS_SOFT_VER, "1.0.0");
                    Add(POS_SERIAL_NUMBER, "SN-0001");
                    return Response.CONFIRM;
                case Action.GetHostsNum:
                    Add(POS_DATA, hosts.Length.ToString());
                    return Response.CONFIRM;
                case Action.GetRecordData:
                    if (!int.TryParse(Get(POS_HOST_RECORD), out int record) || record < 1 || record > hosts.Length)
                        return Response.DECLINE;
                    Add(POS_MERCHANT_ID, hosts[record - 1][0]);
                    Add(POS_HOST_NAME, hosts[record - 1][1]);
                    return Response.CONFIRM;
                case Action.SalesSaleS:
                case Action.SalesRefundS:
                    uint.TryParse(Get(POS_AMOUNT), out uint amount);
                    Add(POS_AMOUNT, amount.ToString());
                    Add(POS_CURRENCY, Get(POS_CURRENCY));
                    Add(POS_MERCHANT_ID, Get(POS_MERCHANT_ID));
                    Add(POS_TERMINAL_ID, "VP000001");
                    if (amount == 0)
                        return Response.DECLINE;
                    lastReceipt++;
                    Add(POS_TRANS_CODE, DateTime.Now.ToString("yyMMddHH") + lastReceipt.ToString("D4"));
                    Add(POS_TRANS_RECEIPT, lastReceipt.ToString());
                    Add(POS_TRANS_APPROVAL, (100000 + lastReceipt * 7).ToString());
                    Add(POS_DATE_TIME, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Add(POS_CARD_PAN, "4111********1111");
                    Add(POS_CARD_PAYMENT_SYS, "VISA");
                    if (action == Action.SalesSaleS)
                    {
                        debitNumber++;
                        debitAmount += amount;
                    }
                    else
                    {
                        creditNumber++;
                        creditAmount += amount;
                    }
                    return Response.CONFIRM;
                case Action.SalesTotals:
                case Action.SalesPrintTotals:
                case Action.SalesPrintJournal:
                    AddTotals(new[] { debitNumber, debitAmount, creditNumber, creditAmount });
                    return Response.CONFIRM;
                case Action.SalesSettlement:
                    settled = new[] { debitNumber, debitAmount, creditNumber, creditAmount };
                    AddTotals(settled);
                    debitNumber = debitAmount = creditNumber = creditAmount = 0;
                    return Response.CONFIRM;
                case Action.SalesSettlementCopy:
                    AddTotals(settled);
                    return Response.CONFIRM;
                default:
                    return Response.ERROR;
            }
        }

        private void AddTotals(uint[] totals)
        {
            Add(POS_DEBIT_NUMBER, totals[0].ToString());
            Add(POS_DEBIT_AMOUNT, totals[1].ToString());
            Add(POS_CREDIT_NUMBER, totals[2].ToString());
            Add(POS_CREDIT_AMOUNT, totals[3].ToString());
        }

        private string Get(string name)
        {
            return request.TryGetValue(name, out string value) ? value : string.Empty;
        }

        private void Add(string name, string value)
        {
            answer.Add(new Param { name = name, value = value });
        }
    }
}
