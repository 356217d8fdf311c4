/*
 * Runs the server's PrivatJSON routes end to end against a separate PrivatTerminal process that
 * listens on a loopback port. PrivatJsonFixture starts both processes once for the class,
 * registers device "pb" pointing at that terminal, and stops both processes when the class is
 * done. Every test shares that one device, the terminal's accumulated output and its open batch.
 * The tests therefore use distinct request ids and amounts, and the batch test settles first so
 * that purchases from other tests drop out of its totals.
 */
namespace POSServer.Tests
{
    // A device of protocol PrivatJSON on the PrivatBank terminal stand-in.
    public class PrivatJsonFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run in textual order, so the server process answers /api/test before
        /// the terminal process is started; neither needs the other at this point.
        /// </summary>
        public readonly Server Server = new Server();
        public readonly PrivatTerminal Terminal = new PrivatTerminal();
        public readonly string Tcp;

        public PrivatJsonFixture()
        {
            // Connection properties as JSON text; Register inserts them unquoted into the device
            // record, and the merchants and information tests post the same text as a request
            // body.
            Tcp = $"{{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":{Terminal.Port},\"merchant_id\":\"0\"}}";
            // Constructors cannot await, so the registration is waited on synchronously; a failed
            // assertion inside Register surfaces here wrapped in an AggregateException.
            Server.Register("pb", "PrivatJSON", Tcp, "PAX_A930").Wait();
        }

        public void Dispose()
        {
            // The server is stopped first, then the terminal it talks to.
            Server.Dispose();
            Terminal.Dispose();
        }
    }

    public class PrivatJsonTests : IClassFixture<PrivatJsonFixture>
    {
        private readonly Server server;
        private readonly PrivatJsonFixture fixture;

        public PrivatJsonTests(PrivatJsonFixture fixture)
        {
            this.fixture = fixture;
            server = fixture.Server;
        }

        [Fact]
        public async Task Connect_pings_the_terminal()
        {
            var (status, body) = await server.Post("/api/device/connect/pb");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("connected").GetBoolean());
        }

        [Fact]
        public async Task Ping_answers_and_a_stopped_terminal_refuses_the_connection()
        {
            // Counting "closed" lines before the ping means only lines added after this point are
            // compared.
            int closed = Closed();
            Assert.Equal(200, (await server.Get("/api/pos/pb/ping")).status);
            // The ping's connection is closed once the ping is answered
            for (int i = 0; i < 50 && Closed() == closed; i++) await Task.Delay(100);
            // The loop above waits at most 50 × 100 ms, about 5 s, and this assertion fails if the
            // count never rose.
            Assert.True(Closed() > closed);

            // FreePort hands back a port that was just released, so nothing listens there and a
            // ping to "pb-off" has no terminal to reach.
            await server.Register("pb-off", "PrivatJSON", $"{{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":{Proc.FreePort()}}}", "PAX_A930");
            var (status, body) = await server.Get("/api/pos/pb-off/ping");
            Assert.Equal(503, status);
            Assert.Equal(9013, body.GetProperty("code").GetInt32());
        }

        private int Closed()
        {
            // Output is appended from the process reader threads under the same lock, so the
            // snapshot is taken while holding it; AppendLine ends lines with Environment.NewLine,
            // so a '\r' can remain after splitting on '\n' and Trim removes it.
            lock (fixture.Terminal.Output) return fixture.Terminal.Output.ToString().Split('\n').Count(l => l.Trim() == "closed");
        }

        [Fact]
        public async Task Purchase_is_approved_once_for_a_request_id_and_an_amount_of_zero_declined()
        {
            // Amounts are in minor units: 1234 reaches the terminal as "12.34", as the check below
            // shows.
            var (status, body) = await server.Post("/api/pos/pb/purchase", "{\"id\":\"pb-p1\",\"amount\":1234}");
            Assert.Equal(200, status);
            string rrn = body.GetProperty("result").GetProperty("rrn").GetString();
            Assert.Equal(1234, body.GetProperty("result").GetProperty("amount").GetInt32());

            (status, body) = await server.Post("/api/pos/pb/purchase", "{\"id\":\"pb-p1\",\"amount\":1234}");
            Assert.Equal(200, status);
            Assert.Equal(rrn, body.GetProperty("result").GetProperty("rrn").GetString());
            // Exactly one terminal line starting "> " may carry "12.34", so the repeated id must
            // not yield a second such line; the other tests in this class use 500, 800, 300, 1000
            // and 250, which keeps the count tied to this test. The dot holds even though the
            // server runs with a comma-decimal culture.
            Assert.Single(fixture.Terminal.Output.ToString().Split('\n'), l => l.StartsWith("> ") && l.Contains("\"amount\": \"12.34\""));

            (status, body) = await server.Post("/api/pos/pb/purchase", "{\"id\":\"pb-p2\",\"amount\":0}");
            Assert.Equal(503, status);
            Assert.False(body.GetProperty("success").GetBoolean());
            Assert.NotEqual(0, body.GetProperty("code").GetInt32());
        }

        [Fact]
        public async Task Cancel_by_rrn_or_invoice_and_an_unknown_rrn_refused()
        {
            // Without an id, each of these purchases is a new transaction.
            var purchase = (await server.Post("/api/pos/pb/purchase", "{\"amount\":500}")).body.GetProperty("result");
            var (status, body) = await server.Post("/api/pos/pb/cancel", $"{{\"amount\":500,\"rrn\":\"{purchase.GetProperty("rrn").GetString()}\"}}");
            Assert.Equal(200, status);
            Assert.Equal(2, body.GetProperty("result").GetProperty("txn_type").GetInt32());

            (status, _) = await server.Post("/api/pos/pb/cancel", "{\"amount\":500,\"rrn\":\"000000000000\"}");
            Assert.Equal(503, status);

            // The next cancel names only the invoice number of this 800 purchase and no amount,
            // yet its result must report 800.
            purchase = (await server.Post("/api/pos/pb/purchase", "{\"amount\":800}")).body.GetProperty("result");
            (status, body) = await server.Post("/api/pos/pb/cancel", $"{{\"invoicenum\":\"{purchase.GetProperty("invoice_num").GetUInt32()}\"}}");
            Assert.Equal(200, status);
            Assert.Equal(800, body.GetProperty("result").GetProperty("amount").GetInt32());
        }

        [Fact]
        public async Task Last_result_is_the_last_purchase()
        {
            // xUnit runs the tests of one class one at a time, so no other purchase on "pb" lands
            // between this one and the last-result read.
            await server.Post("/api/pos/pb/purchase", "{\"id\":\"pb-last\",\"amount\":300}");
            var (status, body) = await server.Get("/api/pos/pb/last-result");
            Assert.Equal(200, status);
            Assert.Equal("pb-last", body.GetProperty("id").GetString());
        }

        [Fact]
        public async Task Batch_reports_settlement_and_its_copy()
        {
            // Settling first empties the batch of purchases left by other tests, so the totals
            // below count just the two purchases made here.
            await server.Post("/api/pos/pb/settlement");
            // Worked numbers: 1000 + 250 = 1250 minor units, shown as "DEBIT 2 12.50" for the
            // whole batch and "DEBIT 1 10.00" for merchant "1" alone.
            await server.Post("/api/pos/pb/purchase", "{\"amount\":1000,\"merchant_id\":\"1\"}");
            await server.Post("/api/pos/pb/purchase", "{\"amount\":250}");

            foreach (string report in new[] { "get_batch_totals", "print_batch_totals" })
            {
                // Both the get and print variants are checked, each for the whole batch and again
                // with the "/1" merchant suffix.
                Assert.Contains("DEBIT 2 12.50", await Receipt(report));
                Assert.Contains("DEBIT 1 10.00", await Receipt(report + "/1"));
            }
            // The journal has one non-empty line per purchase, two here.
            Assert.Equal(2, (await Receipt("print_batch_journal")).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
            // Order matters: settlement comes after the batch reports, and the zero totals and the
            // settle copy are only meaningful once it has run.
            Assert.Contains("DEBIT 2 12.50", await Receipt("settlement"));
            Assert.Contains("DEBIT 0 0.00", await Receipt("get_batch_totals"));
            // The copy of the last settlement still shows 12.50 after the batch has been emptied.
            Assert.Contains("DEBIT 2 12.50", await Receipt("print_last_settle_copy"));
        }

        private async Task<string> Receipt(string report)
        {
            // Every report is a POST with no body; a non-200 answer fails the calling test right
            // here.
            var (status, body) = await server.Post("/api/pos/pb/" + report);
            Assert.Equal(200, status);
            return body.GetProperty("result").GetProperty("receipt").GetString();
        }

        [Fact]
        public async Task Acquirers_are_the_terminal_merchants()
        {
            // The answer maps each merchant id under "_data" to the merchant name the terminal
            // reports.
            var (status, body) = await server.Get("/api/devices/pb/acquirers");
            Assert.Equal(200, status);
            Assert.Equal("Shop", body.GetProperty("_data").GetProperty("0").GetString());
            Assert.Equal("Online shop", body.GetProperty("_data").GetProperty("1").GetString());
        }

        [Fact]
        public async Task Merchants_of_a_terminal_named_in_the_body()
        {
            // The body carries the connection properties instead of a registered id.
            var (status, body) = await server.Post("/api/devices/privatbank/PrivatJSON/merchants", fixture.Tcp);
            Assert.Equal(200, status);
            Assert.Equal("Online shop", body.GetProperty("merchants")[1].GetProperty("name").GetString());
        }

        [Fact]
        public async Task Information_of_a_terminal_and_an_unknown_mode_refused()
        {
            var (status, body) = await server.Post("/api/device/PrivatJSON/information", fixture.Tcp);
            Assert.Equal(200, status);
            Assert.Equal("PB000001", body.GetProperty("result").GetProperty("terminal_id").GetString());

            (status, body) = await server.Post("/api/device/PrivatJSON/information", "{\"mode\":\"usb\",\"host\":\"127.0.0.1\"}");
            Assert.Equal(503, status);
            Assert.Equal(9021, body.GetProperty("code").GetInt32());
        }
    }
}
