// The ISDS stand-in as a program: dotnet run --project stubs/Isds -- <data folder> [port]
using System;
using System.Threading;
using Isds;

using (var server = new IsdsServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8555))
{
    server.Start();
    Console.WriteLine("ISDS stand-in: DBOXMAN_ISDS_URL=" + server.Url);
    Thread.Sleep(Timeout.Infinite);
}
