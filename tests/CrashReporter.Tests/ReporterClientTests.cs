using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrashReporter.Tests
{
    public class ReporterClientTests
    {
        // A client whose store is a fresh temp folder and whose service is a closed port.
        internal static ReporterClient NewClient()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return new ReporterClient("TestApp", "2.1")
            {
                DbFile = Path.Combine(folder, "crashes.bson"),
                ServerAddress = $"http://127.0.0.1:{ClosedPort()}/api/"
            };
        }

        internal static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SaveToFileStoresTheCrash()
        {
            var client = NewClient();
            client.SaveToFile(new IOException("boom", 42));

            var crash = client.LoadFromFile().FindAll().Single();
            Assert.Equal("boom", crash.Message);
            Assert.Equal(42, crash.HResult);
            Assert.Equal("TestApp", crash.ApplicationName);
            Assert.Equal("2.1", crash.Version);
        }

        [Fact]
        public void TheLatestChoiceWins()
        {
            var client = NewClient();
            Assert.Null(client.GetUserOption());
            client.DontAskAgain(true);
            client.DontAskAgain(false);
            Assert.False(client.GetUserOption().Send);
        }

        [Fact]
        public void LastPromptTimeIsTheNewest()
        {
            var client = NewClient();
            Assert.Equal(DateTime.MinValue, client.GetLastPromptTime());
            client.SavePromptTime();
            System.Threading.Thread.Sleep(20);
            var before = DateTime.Now.AddMilliseconds(-1);
            client.SavePromptTime();
            Assert.True(client.GetLastPromptTime() >= before);
        }

        [Fact]
        public void LoadAndReportKeepsCrashesWhenTheServiceIsUnreachable()
        {
            var client = NewClient();
            client.SaveToFile(new Exception("one"));
            client.SaveToFile(new Exception("two"));
            client.LoadAndReport();
            Assert.Equal(2, client.LoadFromFile().Count());
        }

        [Fact]
        public void NeverOpensNoDialogAndSendsNothing()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var client = NewClient();
                client.ServerAddress = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/";
                client.DontAskAgain(false);
                client.SaveToFile(new Exception("new"));

                Assert.False(ReportFormTests.Prompt(client, form => form.Close()));
                Assert.False(listener.Pending());
                Assert.Equal(1, client.LoadFromFile().Count());
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
