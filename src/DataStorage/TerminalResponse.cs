/*
 * Row model for Responses: a new instance gets a fresh GUID as Id_Request and its construction
 * time as DateCreate.
 */
namespace POSServer.DataStorage;

public class TerminalResponse
{
    public string Id_Request { get; set; } = Guid.NewGuid().ToString();
    public string Id_Terminal { get; set; } = string.Empty;
    public string Request { get; set; } = string.Empty;
    public string Response { get; set; } = string.Empty;
    public DateTime DateCreate { get; set; } = DateTime.Now;
    public DateTime DateUpdate { get; set; }
}
