using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DBoxMan.Core;
using DBoxMan.Core.Entities;
using Isds;
using Xunit;

// DBoxCore is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBoxMan.Tests
{
    /// <summary>
    /// A fresh store for DBoxCore, which finds it under XDG_DATA_HOME, and the ISDS stand-in with
    /// two recipient boxes that each get one message from their own sender.
    /// </summary>
    internal class TestEnvironment : IDisposable
    {
        /// <summary>
        /// Only the rcpt boxes have users. Each file name listed under a message must be a key of
        /// Files, because StartIsds writes the attachments from that dictionary.
        /// </summary>
        public const string IsdsData = @"{
  ""boxes"": [
    { ""dbID"": ""rcpt1"", ""name"": ""Firma A"", ""users"": [ { ""login"": ""u1"", ""password"": ""p1"", ""name"": ""Jana Malá"" } ] },
    { ""dbID"": ""rcpt2"", ""name"": ""Firma B"", ""users"": [ { ""login"": ""u2"", ""password"": ""p2"", ""name"": ""Petr Velký"" } ] },
    { ""dbID"": ""send1"", ""name"": ""Úřad 1"" },
    { ""dbID"": ""send2"", ""name"": ""Úřad 2"" }
  ],
  ""messages"": [
    { ""dmID"": ""501"", ""sender"": ""send1"", ""recipient"": ""rcpt1"", ""annotation"": ""První"", ""deliveredDaysAgo"": 2, ""files"": [ ""a.pdf"", ""b.xyz"" ] },
    { ""dmID"": ""502"", ""sender"": ""send2"", ""recipient"": ""rcpt2"", ""annotation"": ""Druhá"", ""deliveredDaysAgo"": 1, ""files"": [ ""c.txt"" ] }
  ]
}";

        /// <summary>
        /// This stays null until StartIsds runs, which is why Dispose uses ?..
        /// </summary>
        private IsdsServer server;

        public TestEnvironment(string storeJson = null)
        {
            // Each instance gets its own temp folder, so no test sees another test's store.
            Home = Directory.CreateTempSubdirectory("dboxman-test").FullName;
            // This must be set before Init, because DBoxCore finds its store under XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            // With no storeJson, Init starts without a store file; otherwise the given JSON is
            // what Init loads.
            if (storeJson != null)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Home, "DBoxMan")).FullName, "store.json"), storeJson);
            DBoxCore.Init();
        }

        public string Home { get; private set; }

        /// <summary>
        /// The attachments that the stand-in serves, by name.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>
        {
            { "a.pdf", new byte[] { 37, 80, 68, 70, 0, 1 } },
            { "b.xyz", new byte[] { 2, 3, 4 } },
            { "c.txt", new byte[] { 72, 105 } }
        };

        public void StartIsds()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Home, "isds")).FullName;
            File.WriteAllText(Path.Combine(folder, "isds.json"), IsdsData);
            foreach (var file in Files)
                File.WriteAllBytes(Path.Combine(folder, file.Key), file.Value);

            // Port 0 lets the system choose a free loopback port. The probe is stopped so the port
            // is free again for IsdsServer.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = new IsdsServer(folder, port);
            server.Start();
            Environment.SetEnvironmentVariable("DBOXMAN_ISDS_URL", server.Url);
        }

        /// <summary>
        /// Both users added and their messages downloaded, ordered by MessageID.
        /// </summary>
        public async Task<List<Message>> Download()
        {
            StartIsds();
            DBoxCore.AddUser("u1", "p1");
            DBoxCore.AddUser("u2", "p2");
            var ui = new ProgressUI();
            await DBoxCore.DownloadMessages(ui);
            Assert.Null(ui.Error);
            // BusySeen is true only if DBoxCore reported IsBusy during a CheckAborted, so the
            // download ran with the busy flag set. Once it returns, the flag must be clear.
            Assert.True(ui.BusySeen);
            Assert.False(DBoxCore.IsBusy);
            // Sorting by MessageID makes messages[0] 501 and messages[1] 502 in every test.
            return DBoxCore.GetMessagesInInterval(DateTime.MinValue, DateTime.MaxValue).OrderBy(m => m.MessageID).ToList();
        }

        public void Dispose()
        {
            server?.Dispose();
        }
    }

    /// <summary>
    /// Lets the given number of items through CheckAborted, then aborts.
    /// </summary>
    internal class ProgressUI : IProgressUI
    {
        /// <summary>
        /// This is the number of CheckAborted calls answered with false before the abort. The
        /// default int.MaxValue never aborts in these tests.
        /// </summary>
        private readonly int allowedItems;
        private int checks;

        public ProgressUI(int allowedItems = int.MaxValue)
        {
            this.allowedItems = allowedItems;
        }

        public Exception Error { get; private set; }
        public bool BusySeen { get; private set; }
        public bool ProgressIndeterminate { get; set; }
        public string ProgressInfo { get; set; }
        public int ProgressMax { get; set; }
        public int ProgressPos { get; set; }

        /// <summary>
        /// Failures are only recorded here; tests assert on Error instead of catching exceptions.
        /// </summary>
        public void Failed(Exception ex)
        {
            Error = ex;
        }

        public bool CheckAborted()
        {
            BusySeen = DBoxCore.IsBusy;
            // The post-increment compares the count from before this call. With allowedItems 1,
            // the first call sees 0 and returns false, and the second sees 1 and returns true.
            // With 0, the first call already aborts.
            return checks++ >= allowedItems;
        }
    }
}
