/*
 * Holds one ElectronCgi connection shared by the whole process. init must run before listen or any
 * handler registration, because both use the static field, which stays null until then.
 */
using ElectronCgi.DotNet;
using Microsoft.Extensions.Logging;

namespace core
{
    static class IPCConnection
    {
        private static Connection connection;

        public static void init()
        {
            connection = new ConnectionBuilder()
                .WithLogging("electron-cgi.log", LogLevel.Debug)
                .Build();
        }

        public static void listen()
        {
            connection.Listen();
        }

        public static ref Connection getConnection()
        {
            return ref connection;
        }

    }
}
