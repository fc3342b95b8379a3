/*
 * Starts logging, opens the IPC connection, registers the network, printer and RDP message
 * handlers, then listens; the handlers must be registered before listen.
 */
using core.Network;
using core.RDP;
using core.Printers;
using ElectronCgi.DotNet;
using Microsoft.Extensions.Logging;

namespace core
{
    class Program
    {
        
        static void Main(string[] args)
        {
            Logger.begin();

            IPCConnection.init();

            Network.Network.registerMessages();
            Printers.Printers.registerMessages();
            RDP.RDP.registerMessages();

            IPCConnection.listen();
            Logger.end();
        }
    }
}
