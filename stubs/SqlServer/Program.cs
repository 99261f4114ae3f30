// Stand-in for SQL Server, used for the module's backup/restore jobs.
// Usage: dotnet run --project stubs/SqlServer -- <port> <dataFolder> <user> <password>
// Listens on 127.0.0.1:<port>; every sub-folder of <dataFolder> is a database.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program {
    public static async Task<int> Main(string[] args) {
        if (args.Length != 4 || !int.TryParse(args[0], out int port)) {
            Console.Error.WriteLine("usage: SqlServer <port> <dataFolder> <user> <password>");
            return 2;
        }
        var store = new Store(Path.GetFullPath(args[1]));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        int spid = 50;
        while (true) {
            TcpClient client = await listener.AcceptTcpClientAsync();
            var session = new TdsSession(client, store, args[2], args[3], Interlocked.Increment(ref spid));
            _ = Task.Run(session.RunAsync);
        }
    }
}
