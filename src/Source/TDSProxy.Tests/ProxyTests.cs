/*
 * Tests the proxy against a local Python stub API. An xUnit class fixture starts the stub once for
 * the whole test class and waits until it accepts connections. The tests then run Program.Main
 * with console input and output redirected, and check how APIHelper caches session lookups and
 * issues tokens. They also check that each LogHelper instance gets its own logging repository.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TDSProxy
{
    /// <summary>
    /// Starts stubs/api_server.py, the API stand-in, for the tests and stops it after
    /// </summary>
    public class ApiServer : IDisposable
    {
        public ApiServer()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binary folder until a folder holding stubs appears; if none
            // exists, the walk reaches a null parent and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            server = Process.Start("python3", Path.Combine(dir, "stubs", "api_server.py"));
            // Polls up to 50 times at 100 ms, about five seconds, for the stub to accept a
            // connection; after the last try the constructor returns without error.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 5080).Dispose();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Runs when xUnit disposes the fixture after the class's last test, ending the stub
            // process.
            server.Kill();
        }

        private Process server;
    }

    /// <summary>
    /// IClassFixture makes xUnit build one ApiServer and share it across every test in this class.
    /// </summary>
    public class ProxyTests : IClassFixture<ApiServer>
    {
        private const string FirstSession = "a1b2c3d4-0001";

        [Fact]
        public void MainLogsEachCommandToFileAndDashboard()
        {
            string logFile = Path.GetTempFileName();
            var output = new StringWriter();
            var stdout = Console.Out;
            // Main reads lines until ReadLine returns null, so the two lines here give exactly two
            // commands.
            Console.SetIn(new StringReader("select 1\nselect 2\n"));
            Console.SetOut(output);
            int rc = Program.Main(new[] { FirstSession, logFile });
            // Puts the real writer back so output from later code is not captured.
            Console.SetOut(stdout);

            Assert.Equal(0, rc);
            string[] lines = File.ReadAllLines(logFile);
            Assert.Equal(2, lines.Length);
            // The first log line needs a timestamp, a bracketed number, then the command after the
            // dash.
            Assert.Matches(@"^\w{3}/\d\d/\d{4} \d\d:\d\d:\d\d,\d{3} \[\d+\] – select 1$", lines[0]);
            Assert.EndsWith("– select 2", lines[1]);
            Assert.Contains("SQLPROD01", output.ToString());
            // Each logged line shows the id returned by setSessionLog, and two different ids mean
            // a separate API call per command.
            var ids = Regex.Matches(output.ToString(), @"logged (\d+): ");
            Assert.Equal(2, ids.Count);
            Assert.NotEqual(ids[0].Groups[1].Value, ids[1].Groups[1].Value);
            File.Delete(logFile);
        }

        [Fact]
        public void MainWithoutArgumentsFails()
        {
            Assert.NotEqual(0, Program.Main(new[] { FirstSession }));
        }

        [Fact]
        public void ServiceDetailsAreCachedPerSession()
        {
            ServiceParams sp = APIHelper.getServiceDetailsFromSessionID(FirstSession);
            Assert.Equal("sa_reports", sp.Service_Username);
            Assert.Equal("Rep0rts!", sp.Service_Password);
            Assert.Equal("SQLPROD01", sp.Service_Server_Name);
            // Same reference on the second lookup shows the result is cached rather than fetched
            // again.
            Assert.Same(sp, APIHelper.getServiceDetailsFromSessionID(FirstSession));

            Assert.Equal("sa_billing", APIHelper.getServiceDetailsFromSessionID("a1b2c3d4-0002").Service_Username);
            // An unknown session must throw, and the later lookup confirms a failure leaves other
            // sessions working.
            Assert.ThrowsAny<Exception>(() => APIHelper.getServiceDetailsFromSessionID("unknown"));
            Assert.Equal("SQLPROD02", APIHelper.getServiceDetailsFromSessionID("a1b2c3d4-0002").Service_Server_Name);
        }

        [Fact]
        public void LoggersForOneInstanceKeepItsNameApart()
        {
            string logFile = Path.GetTempFileName();
            var first = new LogHelper(logFile, "SQLPROD01");
            var second = new LogHelper(logFile, "SQLPROD01");
            Assert.StartsWith("SQLPROD01", first.logger.Logger.Repository.Name);
            // Two helpers on the same file and instance must still get different repository names.
            Assert.NotEqual(first.logger.Logger.Repository.Name, second.logger.Logger.Repository.Name);
            first.Close();
            second.Close();
            File.Delete(logFile);
        }

        [Fact]
        public void GetTokenIssuesANewTokenEachTime()
        {
            var api = new APIHelper();
            string token = api.getToken();
            Assert.False(string.IsNullOrEmpty(token));
            // Consecutive calls must differ, so getToken does not hand back a stored token.
            Assert.NotEqual(token, api.getToken());
        }
    }
}
