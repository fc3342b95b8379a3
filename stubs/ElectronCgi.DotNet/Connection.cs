// Stand-in for the NuGet package ElectronCgi.DotNet, which NuGet does not serve here: the .NET end of the protocol of
// the npm package electron-cgi 1.0.6 over stdin/stdout. Each message is JSON followed by a tab. A request's args and a
// node response's result are JSON texts; the answers written here carry the handler's result as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ElectronCgi.DotNet
{
    public class ConnectionBuilder
    {
        private string logFile;

        /// <summary>
        /// minimumLevel is ignored in this stub, which logs every message sent and received, while
        /// the library filters its log by that level.
        /// </summary>
        public ConnectionBuilder WithLogging(string logFile, LogLevel minimumLevel)
        {
            this.logFile = logFile;
            return this;
        }

        public Connection Build()
        {
            return new Connection(logFile);
        }
    }

    public class Connection
    {
        private readonly Dictionary<string, Func<string, object>> handlers = new Dictionary<string, Func<string, object>>();
        private readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        private readonly string logFile;

        public Connection(string logFile)
        {
            this.logFile = logFile;
        }

        public void On(string requestType, Action handler)
        {
            handlers[requestType] = args => { handler(); return null; };
        }

        public void On<T>(string requestType, Action<T> handler)
        {
            handlers[requestType] = args => { handler(JsonSerializer.Deserialize<T>(args)); return null; };
        }

        public void On<TResult>(string requestType, Func<TResult> handler)
        {
            handlers[requestType] = args => handler();
        }

        public void On<T, TResult>(string requestType, Func<T, TResult> handler)
        {
            handlers[requestType] = args => handler(JsonSerializer.Deserialize<T>(args));
        }

        public void Send(string requestType)
        {
            write(new { type = "REQUEST", request = new { type = requestType, id = Guid.NewGuid().ToString(), args = (object)null } });
        }

        // Answers each request in turn; returns when stdin closes.
        public void Listen()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var message = new StringBuilder();
            int c;
            while ((c = input.Read()) != -1)
            {
                if (c != '\t')
                {
                    message.Append((char)c);
                    continue;
                }
                receive(message.ToString());
                message.Clear();
            }
        }

        private void receive(string message)
        {
            log("<< " + message);
            JsonElement root = JsonDocument.Parse(message).RootElement;
            if (root.GetProperty("type").GetString() != "REQUEST") return; // node's responses to Send are not waited for
            JsonElement request = root.GetProperty("request");
            string id = request.GetProperty("id").GetString();
            try
            {
                object result = handlers[request.GetProperty("type").GetString()](request.GetProperty("args").GetString());
                write(new { type = "RESPONSE", response = new { id, result } });
            }
            catch (Exception e)
            {
                write(new { type = "ERROR", requestId = id, error = JsonSerializer.Serialize(new { e.Message, e.StackTrace }) });
            }
        }

        private void write(object message)
        {
            string text = JsonSerializer.Serialize(message);
            log(">> " + text);
            output.Write(text + "\t");
        }

        private void log(string line)
        {
            if (logFile != null) File.AppendAllText(logFile, line + Environment.NewLine);
        }
    }
}
