/*
 * Gives each test its own temporary office folder: the constructor writes rentaRa.cfg with three
 * fixed settings plus the caller's, builds the database from the embedded rentaRa.sql schema, and
 * sends the Mono event log to a log subfolder that Log reads back. Sql and Rows run SQL against
 * that database, with values bound as @p0, @p1 and so on. Run makes the folder the current
 * directory, calls Service1's non-public OnStart and OnStop through reflection, and polls the done
 * condition in between. LineServer is a loopback TCP server whose background thread handles one
 * connection at a time through a handler that reads lines and writes CRLF-ended replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rentaRa.Tests
{
    /// <summary>
    /// A temporary office folder with rentaRa.cfg and its database, where the service is started
    /// and stopped as its host does it, through OnStart and OnStop.
    /// </summary>
    public sealed class ServiceFolder
    {
        /// <summary>
        /// A GUID in the name keeps each instance's folder and database apart from those of every
        /// other test.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rentaRa-" + Guid.NewGuid().ToString("N"));

        public ServiceFolder(params string[] settings)
        {
            Directory.CreateDirectory(Folder);
            // The caller's settings are written after the three fixed lines, so the SMS tests can
            // add smsUrlTemplate this way.
            File.WriteAllLines(Path.Combine(Folder, "rentaRa.cfg"), new[] { "database=rentaRa.db", "smsReturnSuccess=OK", "smsLenCompare=2" }.Concat(settings));
            using (StreamReader schema = new StreamReader(typeof(Service1).Assembly.GetManifestResourceStream("rentaRa.sql")))
                Sql(schema.ReadToEnd());
            // With MONO_EVENTLOG_TYPE set to local: and a folder, Mono's EventLog writes its
            // entries as files under that folder. The variable is process-wide, so the most
            // recently created ServiceFolder receives the log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "log"));
        }

        public string Log
        {
            // This reads every .log file in any subfolder. It throws DirectoryNotFoundException if
            // nothing has been logged yet, because the log folder does not exist until then.
            get { return string.Concat(Directory.GetFiles(Path.Combine(Folder, "log"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)); }
        }

        public void Sql(string sql, params object[] values)
        {
            Query(sql, values, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// Values keep SQLite's own types. For example, count(*) comes back as a long, which is why
        /// the tests compare it with 1L and 2L.
        /// </summary>
        public List<object[]> Rows(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            Query(sql, values, command =>
            {
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
            });
            return rows;
        }

        private void Query(string sql, object[] values, Action<SqliteCommand> run)
        {
            // A new connection is opened for each call and closed at its end, so a test can read
            // and write while the service holds its own connections.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "rentaRa.db")))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                run(command);
            }
        }

        /// <summary>
        /// Starts the service, lets it run until done() holds or seconds have passed, and stops it.
        /// </summary>
        public void Run(int seconds, Func<bool> done = null)
        {
            // The process working directory is changed, because the APNS notifications file is
            // written to the current folder. Together with the process-wide log variable, this is
            // why test parallelization is turned off for the assembly.
            Environment.CurrentDirectory = Folder;
            Service1 service = new Service1();
            typeof(Service1).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
            // done is checked before the first sleep and then about every 500 ms. If done is
            // omitted, Run lasts the full number of seconds. A timeout does not fail the test, so
            // only the asserts that follow reveal it.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && !(done != null && done());)
                Thread.Sleep(500);
            typeof(Service1).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null);
        }
    }

    /// <summary>
    /// A small line-based server on 127.0.0.1 that answers each connection through a handler.
    /// </summary>
    public sealed class LineServer : IDisposable
    {
        private readonly TcpListener listener;

        public LineServer(int port, Action<StreamReader, Action<string>> session)
        {
            // Port 0 lets the system choose a free port, which callers read back through Port.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // The next client is accepted only after session returns, so connections are
                    // served one after another, never at the same time.
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            // The writer uses UTF-8 without a BOM and CRLF line ends. AutoFlush
                            // sends each reply at once instead of holding it in the buffer.
                            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                            // An IOException from a client closing its end is ignored, so the
                            // server keeps accepting connections.
                            try { session(new StreamReader(stream, Encoding.UTF8), writer.WriteLine); }
                            catch (IOException) { }
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, and the outer catch then ends the
            // background thread.
            listener.Stop();
        }
    }
}
