/*
 * Exercises the VerifonePrintec routes on device "vf" of type avalbank, whose connection
 * properties name loopback port 7000 and merchant 1000001. All tests share one Server process, and
 * xUnit builds a new VerifoneTests for each test, so the constructor sends the "vf" registration
 * before every test. Results are checked by amount in minor units, merchant id, rrn and batch
 * totals. The batch test settles first so that purchases from the other tests drop out of its
 * totals.
 */
namespace POSServer.Tests
{
    // A device of protocol VerifonePrintec, driven through the CardPay stand-in.
    public class VerifoneTests : IClassFixture<Server>
    {
        private readonly Server server;
        /// <summary>
        /// Merchant 1000001 is expected back in purchase results and as the first entry of the
        /// merchants list.
        /// </summary>
        private const string Tcp = "{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":7000,\"merchant_id\":\"1000001\"}";

        public VerifoneTests(Server server)
        {
            this.server = server;
            // Constructors cannot await, so the registration is waited on; it is sent again with
            // the same id before each test.
            server.Register("vf", "VerifonePrintec", Tcp, "Verifone_All", "avalbank").Wait();
        }

        [Fact]
        public async Task Ping_answers_success()
        {
            var (status, body) = await server.Get("/api/pos/vf/ping");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task Purchase_is_approved_and_an_amount_of_zero_declined()
        {
            var (status, body) = await server.Post("/api/pos/vf/purchase", "{\"id\":\"vf-p1\",\"amount\":1500}");
            Assert.Equal(200, status);
            Assert.Equal(1500, body.GetProperty("result").GetProperty("amount").GetInt32());
            // The merchant id in the result is the one in the registered properties.
            Assert.Equal("1000001", body.GetProperty("result").GetProperty("merchant_id").GetString());
            Assert.False(string.IsNullOrEmpty(body.GetProperty("result").GetProperty("rrn").GetString()));

            (status, body) = await server.Post("/api/pos/vf/purchase", "{\"id\":\"vf-p2\",\"amount\":0}");
            Assert.Equal(503, status);
            Assert.Equal(9026, body.GetProperty("code").GetInt32());
        }

        [Fact]
        public async Task Cancel_refunds_a_purchase()
        {
            // The cancel below names this purchase by its rrn and repeats its amount of 700.
            string rrn = (await server.Post("/api/pos/vf/purchase", "{\"amount\":700}")).body.GetProperty("result").GetProperty("rrn").GetString();
            var (status, body) = await server.Post("/api/pos/vf/cancel", $"{{\"amount\":700,\"rrn\":\"{rrn}\"}}");
            Assert.Equal(200, status);
            Assert.Equal(2, body.GetProperty("result").GetProperty("txn_type").GetInt32());
        }

        [Fact]
        public async Task Last_result_is_the_last_purchase()
        {
            // xUnit runs this class's tests one at a time, so no other purchase on "vf" lands
            // before last-result is read.
            await server.Post("/api/pos/vf/purchase", "{\"id\":\"vf-last\",\"amount\":300}");
            var (status, body) = await server.Get("/api/pos/vf/last-result");
            Assert.Equal(200, status);
            Assert.Equal("vf-last", body.GetProperty("id").GetString());
            Assert.Equal(300, body.GetProperty("result").GetProperty("amount").GetInt32());
        }

        [Fact]
        public async Task Merchants_are_read_from_the_host_records()
        {
            // The body carries connection properties instead of a registered device id.
            var (status, body) = await server.Post("/api/devices/avalbank/VerifonePrintec/merchants", Tcp);
            Assert.Equal(200, status);
            Assert.Equal("1000001", body.GetProperty("merchants")[0].GetProperty("id").GetString());
            Assert.Equal(2, body.GetProperty("merchants").GetArrayLength());
        }

        [Fact]
        public async Task Information_gives_serial_number_and_version()
        {
            var (status, body) = await server.Post("/api/device/VerifonePrintec/information", Tcp);
            Assert.Equal(200, status);
            Assert.Contains("S/N", body.GetProperty("result").GetProperty("terminal_info").GetString());
        }

        [Fact]
        public async Task Connect_marks_the_device_connected()
        {
            // Connect is sent twice in this test; the second call finds the device already
            // connected.
            var (status, body) = await server.Post("/api/device/connect/vf");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("connected").GetBoolean());
            // The connected flag must also show on the stored device record.
            Assert.True((await server.Get("/api/devices/vf")).body.GetProperty("connected").GetBoolean());

            // Connecting a connected device answers its configuration again
            (status, body) = await server.Post("/api/device/connect/vf");
            Assert.Equal(200, status);
            Assert.Equal("vf", body.GetProperty("id").GetString());
            Assert.True(body.GetProperty("connected").GetBoolean());
        }

        [Fact]
        public async Task Batch_totals_settlement_and_its_copy()
        {
            // Settling first empties the batch of purchases made by other tests.
            await server.Post("/api/pos/vf/settlement");
            await server.Post("/api/pos/vf/purchase", "{\"amount\":1000}");
            string rrn = (await server.Post("/api/pos/vf/purchase", "{\"amount\":250}")).body.GetProperty("result").GetProperty("rrn").GetString();
            // Worked numbers: purchases of 1000 and 250 give a debit count of 2 and a debit amount
            // of 1250; cancelling the 250 adds 250 to the credit side without lowering the debit
            // totals.
            await server.Post("/api/pos/vf/cancel", $"{{\"amount\":250,\"rrn\":\"{rrn}\"}}");

            // Order matters: the reports before settlement read the open batch, settlement returns
            // the totals it closes, and the settle copy after it repeats them; get_batch_totals
            // after the loop must then show the emptied batch.
            foreach (string report in new[] { "get_batch_totals", "print_batch_totals/1000001", "print_batch_journal", "settlement", "print_last_settle_copy/1000001" })
            {
                var (status, body) = await server.Post("/api/pos/vf/" + report);
                Assert.Equal(200, status);
                Assert.Equal(2, body.GetProperty("result").GetProperty("totals_debit_num").GetInt32());
                Assert.Equal(1250, body.GetProperty("result").GetProperty("totals_debit_amt").GetInt32());
                Assert.Equal(250, body.GetProperty("result").GetProperty("totals_credit_amt").GetInt32());
            }
            Assert.Equal(0, (await server.Post("/api/pos/vf/get_batch_totals")).body.GetProperty("result").GetProperty("totals_debit_num").GetInt32());
        }

        [Fact]
        public async Task Purchase_on_an_unknown_device_is_DeviceNotFound()
        {
            // An id that was never registered is refused with 503, unlike the 422 that connect
            // gives for one.
            var (status, body) = await server.Post("/api/pos/no-such-device/purchase", "{\"amount\":100}");
            Assert.Equal(503, status);
            Assert.Equal(9012, body.GetProperty("code").GetInt32());
        }
    }
}
