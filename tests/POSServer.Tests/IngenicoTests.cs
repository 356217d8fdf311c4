/*
 * Sends HTTP requests to a shared Server fixture. The constructor registers one device on each of
 * the two protocols, both with the same TCP settings. xUnit builds a new test-class instance for
 * each test, so registration runs again before every test while the fixture stays the same. The
 * settlement test settles first, so its totals count only the purchases that follow.
 */
namespace POSServer.Tests
{
    // Devices of protocols IngenicoBPOS and BPOS1_NO_CONFIRM on the stand-in libcBPOSLib.so.
    public class IngenicoTests : IClassFixture<Server>
    {
        private readonly Server server;
        /// <summary>
        /// The same settings serve both devices and the merchants and information requests, which
        /// take connection properties in their body.
        /// </summary>
        private const string Tcp = "{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":3000,\"merchant_id\":\"1\"}";

        public IngenicoTests(Server server)
        {
            this.server = server;
            // Wait blocks until each registration finishes, because a constructor cannot await.
            server.Register("ing", "IngenicoBPOS", Tcp, "Ingenico_All", "oschadbank").Wait();
            server.Register("ing-nc", "BPOS1_NO_CONFIRM", Tcp).Wait();
        }

        [Fact]
        public async Task Connect_marks_the_device_connected()
        {
            var (status, body) = await server.Post("/api/device/connect/ing");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("connected").GetBoolean());
        }

        [Fact]
        public async Task Ping_answers_success()
        {
            var (status, body) = await server.Get("/api/pos/ing/ping");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task Purchase_on_both_protocols_with_decline_and_a_bad_merchant()
        {
            foreach (string device in new[] { "ing", "ing-nc" })
            {
                var (status, body) = await server.Post($"/api/pos/{device}/purchase", "{\"amount\":2500}");
                Assert.Equal(200, status);
                Assert.Equal(2500, body.GetProperty("result").GetProperty("amount").GetInt32());
                // Neither request names a merchant, yet both replies are expected to carry
                // S1000001.
                Assert.Equal("S1000001", body.GetProperty("result").GetProperty("merchant_id").GetString());
            }

            // A decline and an unknown merchant both give status 503 and are told apart only by
            // their code.
            var (declined, decline) = await server.Post("/api/pos/ing/purchase", "{\"amount\":0}");
            Assert.Equal(503, declined);
            Assert.Equal(9202, decline.GetProperty("code").GetInt32());

            var (bad, error) = await server.Post("/api/pos/ing/purchase", "{\"amount\":100,\"merchant_id\":\"shop\"}");
            Assert.Equal(503, bad);
            Assert.Equal(9999, error.GetProperty("code").GetInt32());
        }

        [Fact]
        public async Task Cancel_by_rrn_and_an_unknown_rrn_refused()
        {
            // The cancel uses the rrn returned by a purchase in this same test, so it does not
            // depend on earlier tests.
            string rrn = (await server.Post("/api/pos/ing/purchase", "{\"amount\":900}")).body.GetProperty("result").GetProperty("rrn").GetString();
            var (status, body) = await server.Post("/api/pos/ing/cancel", $"{{\"amount\":900,\"rrn\":\"{rrn}\"}}");
            Assert.Equal(200, status);
            Assert.Equal(2, body.GetProperty("result").GetProperty("txn_type").GetInt32());

            (status, body) = await server.Post("/api/pos/ing/cancel", "{\"amount\":900,\"rrn\":\"999999999999\"}");
            Assert.Equal(503, status);
            Assert.False(body.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task Last_result_is_the_last_purchase()
        {
            // The id in the purchase body is the one that last-result must report back.
            await server.Post("/api/pos/ing/purchase", "{\"id\":\"ing-last\",\"amount\":300}");
            var (status, body) = await server.Get("/api/pos/ing/last-result");
            Assert.Equal(200, status);
            Assert.Equal("ing-last", body.GetProperty("id").GetString());
        }

        [Fact]
        public async Task Batch_totals_settlement_and_its_copy()
        {
            // Settling first empties the batch, so the totals count only the two purchases below:
            // 1000 + 500 = 1500.
            await server.Post("/api/pos/ing/settlement");
            await server.Post("/api/pos/ing/purchase", "{\"amount\":1000}");
            await server.Post("/api/pos/ing/purchase", "{\"amount\":500}");

            // Each report shows the 1500 debit. The last-settlement copy comes after the
            // settlement in this list, so it shows the totals that the settlement just closed.
            foreach (string report in new[] { "get_batch_totals", "print_batch_totals", "print_batch_journal", "settlement", "print_last_settle_copy" })
            {
                var (status, body) = await server.Post("/api/pos/ing/" + report);
                Assert.Equal(200, status);
                Assert.Equal(1500, body.GetProperty("result").GetProperty("totals_debit_amt").GetInt32());
            }
            // After the settlement in the loop, the open batch is empty again, so the debit count
            // is 0.
            Assert.Equal(0, (await server.Post("/api/pos/ing/get_batch_totals")).body.GetProperty("result").GetProperty("totals_debit_num").GetInt32());
        }

        [Fact]
        public async Task Merchants_are_found_up_to_the_last_index()
        {
            var (status, body) = await server.Post("/api/devices/oschadbank/IngenicoBPOS/merchants", Tcp);
            Assert.Equal(200, status);
            Assert.Equal(2, body.GetProperty("merchants").GetArrayLength());
            // Two merchants are expected and the second is named S1000002, so the lookup has to go
            // on to the last index.
            Assert.Equal("S1000002", body.GetProperty("merchants")[1].GetProperty("name").GetString());
        }

        [Fact]
        public async Task Information_gives_the_terminal_info()
        {
            // Information takes only a protocol and connection settings, not a registered device
            // id.
            var (status, body) = await server.Post("/api/device/IngenicoBPOS/information", Tcp);
            Assert.Equal(200, status);
            Assert.Equal("IB000001", body.GetProperty("result").GetProperty("terminal_id").GetString());
            Assert.False(string.IsNullOrEmpty(body.GetProperty("result").GetProperty("terminal_info").GetString()));
        }
    }
}
