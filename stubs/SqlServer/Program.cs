// Stand-in for SQL Server: the console program. Usage:
//   SqlServerStandIn --port <port> --data <folder> [--user <user> --password <password>] [--run <file.sql>]...
// It listens on 127.0.0.1 (port 0 picks a free one), prints the port, and runs until Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new ServerOptions();
            var valid = args.Length % 2 == 0;
            for (var i = 0; valid && i < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--data": options.DataFolder = value; break;
                    case "--user": options.User = value; break;
                    case "--password": options.Password = value; break;
                    case "--run": options.RunScripts.Add(value); break;
                    default: valid = false; break;
                }
            }
            if (!valid || options.DataFolder == null)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn --port <port> --data <folder> [--user <user> --password <password>] [--run <file.sql>]...");
                return 1;
            }

            using var host = SqlServerHost.Start(options);
            Console.WriteLine($"Listening on 127.0.0.1 port {host.Port}");
            using var stop = new ManualResetEventSlim();
            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                stop.Set();
            }
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            stop.Wait();
            return 0;
        }
    }
}
