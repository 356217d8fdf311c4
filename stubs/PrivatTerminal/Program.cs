// Stand-in for a PrivatBank JSON card terminal (PAX A930/S800, Verifone V520/V675, Ingenico on PrivatBank).
// It listens on a loopback TCP port and answers the JSON requests of the PrivatJSON driver:
// each request and each answer is one JSON object ended by a NUL byte.
// Usage: PrivatTerminal <port>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PrivatTerminal
{
    public class Transaction
    {
        public string rrn, invoice, merchantId, txnType;
        public decimal amount;
        public bool cancelled;
    }

    public static class Program
    {
        private const string TerminalId = "PB000001";
        private static readonly string[] merchants = { "Shop", "Online shop" };
        private static readonly object terminalLock = new object();
        private static List<Transaction> batch = new List<Transaction>();
        private static JsonObject lastSettlement;
        private static int lastNumber = 0;

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"PrivatBank JSON terminal stand-in on 127.0.0.1:{args[0]}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var request = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < read; i++)
                        {
                            if (buffer[i] != 0)
                            {
                                request.WriteByte(buffer[i]);
                                continue;
                            }
                            if (request.Length == 0)
                                continue;
                            string text = Encoding.UTF8.GetString(request.ToArray());
                            request.SetLength(0);
                            Console.WriteLine("> " + text);
                            string answer = Answer(text);
                            Console.WriteLine("< " + answer);
                            byte[] data = Encoding.UTF8.GetBytes(answer + "\0");
                            stream.Write(data, 0, data.Length);
                        }
                    }
                    Console.WriteLine("closed");
                }
                catch (IOException)
                {
                }
            }
        }

        private static string Answer(string text)
        {
            JsonObject request;
            try
            {
                request = JsonNode.Parse(text).AsObject();
            }
            catch (Exception ex)
            {
                return Reply("ServiceMessage", new JsonObject { ["msgType"] = "WrongJSON" }, ex.Message);
            }
            string method = (string)request["method"] ?? string.Empty;
            JsonObject input = request["params"] as JsonObject ?? new JsonObject();
            lock (terminalLock)
            {
                switch (method)
                {
                    case "PingDevice":
                        return Reply(method, new JsonObject());
                    case "GetTerminalInfo":
                        return Reply(method, new JsonObject { ["terminalId"] = TerminalId, ["version"] = "PrivatTerminal stand-in 1.0" });
                    case "Purchase":
                        return Purchase(input);
                    case "Refund":
                        return Cancel(method, input, batch.FirstOrDefault(t => t.rrn == Text(input, "rrn") && t.txnType == "1"));
                    case "Withdrawal":
                    case "WithdrawalPartly":
                        return Cancel(method, input, batch.FirstOrDefault(t => t.invoice == Text(input, "invoiceNumber") && t.txnType == "1"));
                    case "ServiceMessage":
                        return ServiceMessage(input);
                    case "Audit":
                        return Reply(method, Report(input, batch));
                    case "PrintBatchJournal":
                        return Reply(method, Journal(input));
                    case "Verify":
                        lastSettlement = Report(input, batch);
                        batch = new List<Transaction>();
                        return Reply(method, lastSettlement.DeepClone().AsObject());
                    case "VerifyCopy":
                        return lastSettlement == null
                            ? Reply(method, new JsonObject { ["responseCode"] = "1003" }, "No settlement yet")
                            : Reply(method, lastSettlement.DeepClone().AsObject());
                    default:
                        return Reply("ServiceMessage", new JsonObject { ["msgType"] = "MethodNotImplemented", ["method"] = method });
                }
            }
        }

        private static string Purchase(JsonObject input)
        {
            decimal amount = Amount(input, "amount");
            if (amount <= 0)
                return Reply("Purchase", new JsonObject { ["responseCode"] = "1005", ["amount"] = Text(input, "amount") }, "Declined: wrong amount");
            return Reply("Purchase", NewTransaction(amount, Text(input, "merchantId"), "1"));
        }

        private static string Cancel(string method, JsonObject input, Transaction original)
        {
            if (original == null || original.cancelled)
                return Reply(method, new JsonObject { ["responseCode"] = "1012" }, "Transaction not found");
            decimal amount = method == "Withdrawal" ? original.amount : Amount(input, "amount");
            if (amount <= 0 || amount > original.amount)
                amount = original.amount;
            original.cancelled = method != "Refund";
            return Reply(method, NewTransaction(amount, original.merchantId, method == "Refund" ? "2" : "3"));
        }

        private static JsonObject NewTransaction(decimal amount, string merchantId, string txnType)
        {
            lastNumber++;
            var transaction = new Transaction
            {
                rrn = DateTime.Now.ToString("yyMMdd") + lastNumber.ToString("D6"),
                invoice = lastNumber.ToString(),
                merchantId = string.IsNullOrEmpty(merchantId) ? "0" : merchantId,
                txnType = txnType,
                amount = amount
            };
            batch.Add(transaction);
            DateTime now = DateTime.Now;
            return new JsonObject
            {
                ["amount"] = Money(amount),
                ["approvalCode"] = (100000 + lastNumber * 37 % 900000).ToString(),
                ["date"] = now.ToString("dd.MM.yyyy"),
                ["time"] = now.ToString("HH:mm:ss"),
                ["invoiceNumber"] = transaction.invoice,
                ["rrn"] = transaction.rrn,
                ["merchantId"] = transaction.merchantId,
                ["terminalId"] = TerminalId,
                ["pan"] = "516875******" + (1000 + lastNumber % 9000),
                ["cardHolderName"] = "CARD HOLDER",
                ["issuerName"] = "PRIVATBANK",
                ["paymentSystem"] = "MasterCard",
                ["bankAcquirer"] = "PrivatBank",
                ["txnType"] = txnType,
                ["posEntryMode"] = "7",
                ["receipt"] = $"{(txnType == "1" ? "PURCHASE" : txnType == "2" ? "REFUND" : "VOID")} {Money(amount)} UAH RRN {transaction.rrn}",
                ["responseCode"] = "0000"
            };
        }

        private static string ServiceMessage(JsonObject input)
        {
            string msgType = Text(input, "msgType");
            switch (msgType)
            {
                case "getMerchantList":
                case "getMaskList":
                    var list = new JsonObject { ["msgType"] = msgType };
                    for (int i = 0; i < merchants.Length; i++)
                        list[i.ToString()] = merchants[i];
                    return Reply("ServiceMessage", list);
                case "Identify":
                    return Reply("ServiceMessage", new JsonObject { ["msgType"] = msgType, ["result"] = "true", ["vendor"] = "PAX", ["model"] = "A930" });
                default:
                    return Reply("ServiceMessage", new JsonObject { ["msgType"] = "MethodNotImplemented" });
            }
        }

        // Totals of the batch: sales are debits, refunds credits, voids cancellations.
        private static JsonObject Report(JsonObject input, List<Transaction> transactions)
        {
            List<Transaction> selected = Selected(input, transactions);
            var report = new JsonObject
            {
                ["terminalId"] = TerminalId,
                ["date"] = DateTime.Now.ToString("dd.MM.yyyy"),
                ["time"] = DateTime.Now.ToString("HH:mm:ss"),
                ["responseCode"] = "0000"
            };
            var receipt = new StringBuilder();
            foreach (var (name, type) in new[] { ("debit", "1"), ("credit", "2"), ("cancelled", "3") })
            {
                var ofType = selected.Where(t => t.txnType == type).ToList();
                report[name + "Count"] = ofType.Count.ToString();
                report[name + "Amount"] = Money(ofType.Sum(t => t.amount));
                receipt.Append($"{name.ToUpper()} {ofType.Count} {Money(ofType.Sum(t => t.amount))} UAH\n");
            }
            report["receipt"] = receipt.ToString();
            return report;
        }

        private static JsonObject Journal(JsonObject input)
        {
            var receipt = new StringBuilder();
            foreach (Transaction t in Selected(input, batch))
                receipt.Append($"{t.invoice} {t.rrn} type {t.txnType} {Money(t.amount)} UAH\n");
            return new JsonObject { ["terminalId"] = TerminalId, ["receipt"] = receipt.ToString(), ["responseCode"] = "0000" };
        }

        private static List<Transaction> Selected(JsonObject input, List<Transaction> transactions)
        {
            string merchantId = Text(input, "merchantId");
            return transactions.Where(t => merchantId == "" || merchantId == "0" || t.merchantId == merchantId).ToList();
        }

        private static string Reply(string method, JsonObject parameters, string error = null)
        {
            return new JsonObject
            {
                ["method"] = method,
                ["step"] = 0,
                ["params"] = parameters,
                ["error"] = error != null,
                ["errorDescription"] = error ?? string.Empty
            }.ToJsonString();
        }

        private static string Text(JsonObject input, string name)
        {
            return input[name]?.ToString() ?? string.Empty;
        }

        private static decimal Amount(JsonObject input, string name)
        {
            decimal.TryParse(Text(input, name).Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
            return amount;
        }

        private static string Money(decimal amount)
        {
            return amount.ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
