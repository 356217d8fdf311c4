/*
 * Starts the server: it logs to the console, roots its data files in the working directory and
 * loads the server and device configuration. It then runs a WebSocket server and the ASP.NET host.
 * The static fields are the state shared by all requests, including the driver cache that
 * POSManager fills.
 */
using Microsoft.AspNetCore;
using Serilog;
using WebSocketSharp.Server;

namespace POSServer
{
    public enum defConsts { pathDB, pathLogs }

    public class Program
    {
        public static ServerConfig POSConfig;
        public static Dictionary<string, Device> devices = new Dictionary<string, Device>();
        public static Dictionary<string, POSTerminals.POSInterfaceBase> deviceObject = new Dictionary<string, POSTerminals.POSInterfaceBase>();
        public static DeviceConfig deviceConfig;
        public static DataStorage.DataStorage storage;
        public static Analitics GA4;
        public static Const<defConsts, string> Consts = new Const<defConsts, string>();
        public static WebSocketServer socketServer;

        public static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

            Consts[defConsts.pathDB] = Directory.GetCurrentDirectory();
            Consts[defConsts.pathLogs] = Path.Combine(Consts[defConsts.pathDB], "logs");
            new DirectoryInfo(Consts[defConsts.pathLogs]).DirectoryExists(true);

            POSConfig = new ServerConfig(Path.Combine(Consts[defConsts.pathDB], "config.json"));
            deviceConfig = new DeviceConfig(Path.Combine(Consts[defConsts.pathDB], "devices.json"));
            storage = new DataStorage.DataStorage();
            GA4 = new Analitics(string.Empty, string.Empty, POSConfig.client);

            // Both WebSocket paths are served by POSWebService. Start returns at once, so the
            // WebSocket server runs alongside the web host, whose Run blocks until shutdown.
            socketServer = new WebSocketServer($"ws://{POSConfig.server}:{POSConfig.port}");
            socketServer.AddWebSocketService<POSWebService>("/api/devices");
            socketServer.AddWebSocketService<POSWebService>("/api/devices/register");
            socketServer.Start();
            Log.Information($"WebSocket server on ws://{POSConfig.server}:{POSConfig.port}");

            WebHost.CreateDefaultBuilder(args).UseStartup<Startup>().Build().Run();
        }
    }
}
