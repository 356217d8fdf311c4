using POSSrv.Interface;
using System.IO.Ports;
using System.Net.WebSockets;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
    }
}
