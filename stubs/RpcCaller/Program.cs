// Stand-in for the Windows programs that call EvsaTix SDP over JSON-RPC pipes (newline-delimited JSON): the
// logon-screen credential provider (evsatix.plap.service), the UI program (evsatix.ui.*, evsatix.plap.ui) and the
// updater's caller (evsatix.updater.service); with --serve, for the updater UI that the updater service calls
// (evsatix.updater.ui). Prints every reply, error, notification and request.
//   RpcCaller PIPE METHOD [JSON-PARAMS] [METHOD [JSON-PARAMS]] ...    (METHOD wait:N sleeps N seconds)
//   RpcCaller --ws PORT METHOD [JSON-PARAMS] ...                      (the UI of `client -w`: loopback TCP port PORT)
//   RpcCaller --serve PIPE [--answer JSON]                            (JSON: the user's choice for error_with_input)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RpcCaller
{
    internal static class Program
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<int, JObject> _replies = new Dictionary<int, JObject>();
        private static bool _closed;

        private static int Main(string[] args)
        {
            return args.Length > 1 && args[0] == "--serve" ? Serve(args) : Call(args);
        }

        private static int Call(string[] args)
        {
            Stream pipe;
            try
            {
                pipe = args[0] == "--ws" ? new TcpClient("127.0.0.1", int.Parse(args[1])).GetStream() : Connect(args[0]);
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is SocketException)
            {
                Console.WriteLine($"{args[0]} !! {e.Message}");
                return 2;
            }

            args = args[0] == "--ws" ? args.Skip(1).ToArray() : args;

            var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            new Thread(() => Read(new StreamReader(pipe), null, null)) { IsBackground = true }.Start();
            var failed = false;
            var wait = 1;
            for (var i = 1; i < args.Length && !_closed; i++)
            {
                var method = args[i];
                if (method.StartsWith("wait:"))
                {
                    wait = int.Parse(method.Substring(5));
                    if (i < args.Length - 1)
                    {
                        Thread.Sleep(wait * 1000);
                        wait = 1;
                    }

                    continue;
                }

                var request = new JObject { ["jsonrpc"] = "2.0", ["id"] = i, ["method"] = method };
                if (i + 1 < args.Length && (args[i + 1].StartsWith("{") || args[i + 1].StartsWith("[")))
                {
                    request["params"] = JToken.Parse(args[++i]);
                }

                writer.WriteLine(request.ToString(Formatting.None));
                JObject reply;
                lock (_lock)
                {
                    while (!_replies.TryGetValue((int)request["id"], out reply) && !_closed)
                    {
                        Monitor.Wait(_lock);
                    }
                }

                var error = reply?["error"];
                failed |= error != null || reply == null;
                Console.WriteLine(reply == null ? $"{method} !! connection closed"
                    : error != null ? $"{method} !! {error["code"]} {error["message"]} {error["data"]?.ToString(Formatting.None)}"
                    : $"{method} -> {reply["result"]?.ToString(Formatting.None)}");
            }

            Thread.Sleep(wait * 1000);
            return failed ? 1 : 0;
        }

        private static Stream Connect(string name)
        {
            var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            return pipe;
        }

        private static int Serve(string[] args)
        {
            var answer = args.Length > 3 && args[2] == "--answer" ? JToken.Parse(args[3]) : false;
            while (true)
            {
                using var pipe = new NamedPipeServerStream(args[1], PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnection();
                Read(new StreamReader(pipe), new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" }, answer);
            }
        }

        /// <summary>
        /// Prints what the other side sends and keeps its replies; when serving, answers its requests (true, or
        /// the user's choice for error_with_input) and ends the connection at exit.
        /// </summary>
        private static void Read(StreamReader reader, StreamWriter server, JToken answer)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    var method = (string)message["method"];
                    if (method == null)
                    {
                        lock (_lock)
                        {
                            _replies[(int?)message["id"] ?? 0] = message;
                            Monitor.PulseAll(_lock);
                        }

                        continue;
                    }

                    Console.WriteLine($"<- {method} {message["params"]?.ToString(Formatting.None)}");
                    if (server != null && message["id"] != null)
                    {
                        var result = method == "error_with_input" ? answer : true;
                        server.WriteLine(new JObject { ["jsonrpc"] = "2.0", ["id"] = message["id"], ["result"] = result }.ToString(Formatting.None));
                    }

                    if (server != null && method == "exit")
                    {
                        return;
                    }
                }
            }
            catch (IOException)
            {
            }

            lock (_lock)
            {
                _closed = true;
                Monitor.PulseAll(_lock);
            }
        }
    }
}
