/*
 * Checks the server's own REST routes and its WebSocket endpoints, on both the Kestrel port and
 * the separate WebSocket port. ServerTests shares one Server process across all its tests, so each
 * test registers devices under its own id and asserts only on those. SaveConfigTests gets a second
 * Server instance because xUnit gives each class its own fixture, and that lets it restart its
 * process without touching the one ServerTests uses. None of these tests makes a purchase; devices
 * point at port 7000 and are only registered, listed, shown, saved, connected or deleted.
 */
using System.Text.Json;

namespace POSServer.Tests
{
    // The REST and WebSocket jobs of the server itself.
    public class ServerTests : IClassFixture<Server>
    {
        private readonly Server server;

        public ServerTests(Server server) => this.server = server;

        /// <summary>
        /// Inserted as raw JSON into the properties field; the listing test reads host and port
        /// back from it.
        /// </summary>
        private const string Tcp = "{\"mode\":\"tcp\",\"host\":\"127.0.0.1\",\"port\":7000,\"merchant_id\":\"1\"}";

        [Fact]
        public async Task Test_route_answers_a_plain_get()
        {
            var (status, body) = await server.Get("/api/test");
            Assert.Equal(200, status);
            // This route answers a bare JSON string, so GetString is called on the root element.
            Assert.Equal("This is an HTTP GET request", body.GetString());

            // A page of another site is not let read the answer
            var request = new HttpRequestMessage(HttpMethod.Get, "/api/test");
            request.Headers.Add("Origin", "http://foreign.example");
            // Sent through Http directly because the Origin header has to go on the request
            // itself.
            var response = await server.Http.SendAsync(request);
            Assert.Equal(200, (int)response.StatusCode);
            // The request still gets 200; only the CORS header that would let a page from that
            // origin read the answer is absent.
            Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public async Task Get_route_completes_the_test()
        {
            var (status, body) = await server.Get("/api/get");
            Assert.Equal(200, status);
            Assert.Equal("The test is completed", body.GetProperty("message").GetString());
        }

        [Fact]
        public async Task GetInfo_echoes_the_id()
        {
            // The route id 42 is echoed inside a JSON string answer.
            Assert.Equal("Test 42", (await server.Get("/api/GetInfo/42")).body.GetString());
        }

        [Fact]
        public async Task Testprotocol_parses_a_terminal_answer_and_reports_its_error()
        {
            // The posted JSON imitates one terminal answer at step 0 of a Purchase, and the server
            // parses it by the PrivatJSON rules.
            var (status, body) = await server.Post("/api/testprotocol/PrivatJSON",
                "{\"method\":\"Purchase\",\"step\":0,\"params\":{\"amount\":\"12.34\",\"rrn\":\"555\",\"responseCode\":\"0000\"},\"error\":false,\"errorDescription\":\"\"}");
            Assert.Equal(200, status);
            // "12.34" becomes 1234 minor units, even though the process runs with a comma-decimal
            // culture.
            Assert.Equal(1234, body.GetProperty("result").GetProperty("amount").GetInt32());
            Assert.Equal("555", body.GetProperty("result").GetProperty("rrn").GetString());

            (_, body) = await server.Post("/api/testprotocol/PrivatJSON",
                "{\"method\":\"Purchase\",\"step\":0,\"params\":{\"responseCode\":\"1005\"},\"error\":true,\"errorDescription\":\"Declined\"}");
            // With error set to true the result fails, and its error text is the errorDescription
            // "Declined".
            Assert.False(body.GetProperty("success").GetBoolean());
            Assert.Equal("Declined", body.GetProperty("error").GetString());
        }

        [Fact]
        public async Task Swagger_document_is_served()
        {
            var (status, body) = await server.Get("/swagger/v1/swagger.json");
            Assert.Equal(200, status);
            // The Swagger document at its default path must parse and carry the API title.
            Assert.Equal("Northwind PayLink API", body.GetProperty("info").GetProperty("title").GetString());
        }

        [Fact]
        public async Task Registered_device_is_listed_and_shown_with_host_and_port()
        {
            // Type "avalbank" and model "Verifone_All" replace Register's defaults.
            await server.Register("reg-1", "VerifonePrintec", Tcp, "Verifone_All", "avalbank");

            var (status, list) = await server.Get("/api/devices");
            Assert.Equal(200, status);
            // Devices registered by other tests may also be listed, so only the presence of reg-1
            // is checked.
            Assert.Contains(list.EnumerateArray(), d => d.GetProperty("id").GetString() == "reg-1");

            var (found, device) = await server.Get("/api/devices/reg-1");
            Assert.Equal(200, found);
            // Host comes back as a string and port as a number, both taken from the Tcp text
            // registered above.
            Assert.Equal("127.0.0.1", device.GetProperty("properties").GetProperty("host").GetString());
            Assert.Equal(7000, device.GetProperty("properties").GetProperty("port").GetInt32());

            // GET on an unknown id answers 404, while connect on an unknown id answers 422 in a
            // test below.
            Assert.Equal(404, (await server.Get("/api/devices/no-such-device")).status);
        }

        [Fact]
        public async Task Deleted_device_is_gone()
        {
            await server.Register("del-1", "VerifonePrintec", Tcp);
            // DELETE goes through Send because no helper wraps it.
            Assert.Equal(200, (await server.Send(HttpMethod.Delete, "/api/devices/del-1")).status);
            Assert.Equal(404, (await server.Get("/api/devices/del-1")).status);
        }

        [Fact]
        public async Task Connect_of_an_unknown_device_is_422()
        {
            var (status, body) = await server.Post("/api/device/connect/no-such-device");
            // The error text is under "msg" here, not "error".
            Assert.Equal(422, status);
            Assert.Equal("POS terminal not found", body.GetProperty("msg").GetString());
        }

        [Fact]
        public async Task Disconnect_answers_ok()
        {
            // "any-device" was never registered, yet the answer is 200 with success true.
            var (status, body) = await server.Send(HttpMethod.Delete, "/api/device/any-device");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("success").GetBoolean());
        }

        [Fact]
        public async Task Exit_refuses_while_devices_are_loaded()
        {
            // Registering first ensures at least one device is loaded, whatever order the class's
            // tests run in.
            await server.Register("exit-1", "VerifonePrintec", Tcp);
            var (status, body) = await server.Get("/api/exit");
            Assert.Equal(200, status);
            // The refusal is a bare JSON string with status 200, not an error status.
            Assert.Equal("Abnormal close POS server.", body.GetString());
        }

        [Fact]
        public async Task Websocket_devices_answers_the_device_list()
        {
            await server.Register("ws-list-1", "VerifonePrintec", Tcp);
            // The WebSocket URL uses the Kestrel port and the REST path; the message "list" gets a
            // JSON array of devices back.
            var list = JsonDocument.Parse(await Server.Ask($"ws://127.0.0.1:{server.HttpPort}/api/devices", "list")).RootElement;
            Assert.Contains(list.EnumerateArray(), d => d.GetProperty("id").GetString() == "ws-list-1");
        }

        [Fact]
        public async Task Websocket_register_adds_a_device_that_the_pos_routes_find()
        {
            string answer = await Server.Ask($"ws://127.0.0.1:{server.HttpPort}/api/devices/register",
                "{\"id\":\"ws-reg-1\",\"name\":\"ws\",\"protocol\":\"VerifonePrintec\",\"properties\":" + Tcp + "}");
            Assert.Equal("ws-reg-1", JsonDocument.Parse(answer).RootElement.GetProperty("id").GetString());

            // A message longer than the receive buffer arrives whole
            string name = new string('n', 12000);
            // 12000 characters are more than Ask's 8192-byte buffer, so the answer needs several
            // receives and is joined before it is parsed.
            answer = await Server.Ask($"ws://127.0.0.1:{server.HttpPort}/api/devices/register",
                "{\"id\":\"ws-reg-2\",\"name\":\"" + name + "\",\"protocol\":\"VerifonePrintec\",\"properties\":" + Tcp + "}");
            Assert.Equal(name, JsonDocument.Parse(answer).RootElement.GetProperty("name").GetString());
            // The device registered over WebSocket is visible to the REST routes.
            Assert.Equal("127.0.0.1", (await server.Get("/api/devices/ws-reg-1")).body.GetProperty("properties").GetProperty("host").GetString());

            // A pos route reached over WebSocket finds the new device, so its answer must lack
            // "Device not found".
            string lastResult = await Server.Ask($"ws://127.0.0.1:{server.HttpPort}/api/pos/ws-reg-1/last-result", "{}");
            Assert.DoesNotContain("Device not found", lastResult);
        }

        [Fact]
        public async Task Websocket_saveconfig_writes_the_devices()
        {
            await server.Register("ws-save-1", "VerifonePrintec", Tcp);
            // The file is looked for in server.Dir, the working directory of the process.
            var answer = JsonDocument.Parse(await Server.Ask($"ws://127.0.0.1:{server.HttpPort}/api/pos/saveconfig", "save")).RootElement;
            Assert.True(answer.GetProperty("success").GetBoolean());
            Assert.Contains("ws-save-1", File.ReadAllText(Path.Combine(server.Dir, "devices.json")));
        }

        [Fact]
        public async Task Websocket_server_lists_and_registers_devices()
        {
            // WsPort is the separate WebSocket server set up in config.json, and it must serve the
            // same register and list routes.
            string answer = await Server.Ask($"ws://127.0.0.1:{server.WsPort}/api/devices/register",
                "{\"id\":\"wss-1\",\"name\":\"wss\",\"protocol\":\"VerifonePrintec\",\"properties\":" + Tcp + "}");
            Assert.Equal("wss-1", JsonDocument.Parse(answer).RootElement.GetProperty("id").GetString());

            var list = JsonDocument.Parse(await Server.Ask($"ws://127.0.0.1:{server.WsPort}/api/devices", "list")).RootElement;
            Assert.Contains(list.EnumerateArray(), d => d.GetProperty("id").GetString() == "wss-1");
        }
    }

    // Saving the configuration and starting again, on a server of its own.
    public class SaveConfigTests : IClassFixture<Server>
    {
        private readonly Server server;

        public SaveConfigTests(Server server) => this.server = server;

        [Fact]
        public async Task Saved_devices_are_back_after_a_restart()
        {
            await server.Register("saved-1", "PrivatJSON", "{\"mode\":\"tcp\",\"host\":\"10.0.0.5\",\"port\":2000}", "PAX_A930");
            // saveconfig over REST, with no body, is meant to write devices.json into server.Dir.
            var (status, body) = await server.Post("/api/pos/saveconfig");
            Assert.Equal(200, status);
            Assert.True(body.GetProperty("success").GetBoolean());

            // Restart kills the process and starts it again in the same directory, so the device
            // can only come back from the saved file.
            server.Restart();

            var device = (await server.Get("/api/devices/saved-1")).body;
            Assert.Equal("10.0.0.5", device.GetProperty("properties").GetProperty("host").GetString());
            Assert.Equal(2000, device.GetProperty("properties").GetProperty("port").GetInt32());
        }
    }
}
