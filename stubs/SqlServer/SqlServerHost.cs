// Stand-in for SQL Server: the server: the T-SQL engine over a data folder, the start-up scripts,
// and a TDS listener on loopback with one thread per connection.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public sealed class SqlServerHost : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Dictionary<TcpClient, Thread> connections = new Dictionary<TcpClient, Thread>();
        private bool stopped;

        private SqlServerHost(ServerOptions options, ISqlEngine engine)
        {
            Options = options;
            Engine = engine;
            listener = new TcpListener(IPAddress.Loopback, options.Port);
        }

        public int Port { get; private set; }
        public ISqlEngine Engine { get; }
        internal ServerOptions Options { get; }

        public static SqlServerHost Start(ServerOptions options)
        {
            Directory.CreateDirectory(options.DataFolder);
            var host = new SqlServerHost(options, new Engine(options.DataFolder));
            foreach (var script in options.RunScripts)
                host.RunScript(script);
            host.listener.Start();
            host.Port = ((IPEndPoint)host.listener.LocalEndpoint).Port;
            new Thread(host.Accept) { IsBackground = true, Name = "TDS listener" }.Start();
            return host;
        }

        /// <summary>Runs a script's batches in a session on master, like sqlcmd -i, printing its messages.</summary>
        private void RunScript(string path)
        {
            var session = Engine.OpenSession(Options.User ?? Environment.UserName, Environment.MachineName, "SqlServerStandIn", "master");
            try
            {
                foreach (var batch in SqlServerStandIn.Engine.SplitBatches(File.ReadAllText(path)))
                {
                    foreach (var message in Call(() => Engine.ExecuteBatch(session, batch, Array.Empty<Parameter>())).OfType<Message>())
                    {
                        // Error lines leave out the server name and line number that sqlcmd prints
                        // with them.
                        Console.WriteLine(message.IsError
                            ? $"Msg {message.Number}, Level {message.Class}, State {message.State}: {message.Text}"
                            : message.Text);
                    }
                }
            }
            finally
            {
                Engine.CloseSession(session);
            }
        }

        /// <summary>Calls the engine; an exception becomes an error message.</summary>
        internal List<ResultItem> Call(Func<List<ResultItem>> request)
        {
            try
            {
                return request();
            }
            catch (SqlErrorException e)
            {
                return new List<ResultItem> { new Message(e.Number, e.State, e.Class, e.Message) };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return new List<ResultItem> { new Message(50000, 1, 16, e.Message) };
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                var thread = new Thread(() =>
                {
                    try
                    {
                        new TdsConnection(this, client).Run();
                    }
                    finally
                    {
                        lock (connections)
                            connections.Remove(client);
                        client.Dispose();
                    }
                }) { IsBackground = true, Name = "TDS connection" };
                lock (connections)
                {
                    if (stopped)
                    {
                        client.Dispose();
                        return;
                    }
                    connections.Add(client, thread);
                    thread.Start();
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            List<Thread> threads;
            lock (connections)
            {
                stopped = true;
                foreach (var client in connections.Keys)
                    client.Client.Close();
                threads = connections.Values.ToList();
            }
            foreach (var thread in threads)
                thread.Join(TimeSpan.FromSeconds(10));
        }
    }
}
