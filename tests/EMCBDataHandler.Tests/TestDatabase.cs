using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

namespace EMCBDataHandler.Tests
{
    /// <summary>
    /// A temporary folder holding a SQLite file and the data files, removed on dispose.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public TestDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "emcb-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public SqliteConnection CreateConnection() => new("Data Source=" + Path.Combine(Folder, "test.db") + ";Pooling=False");

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
