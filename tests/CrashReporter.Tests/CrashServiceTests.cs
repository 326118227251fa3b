using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CrashReporter.Model;
using Xunit;

namespace CrashReporter.Tests
{
    // Runs the reporting service's stand-in (stubs/CrashService, built by the README's test
    // command) on 127.0.0.1 for the tests, and stops it after them.
    public class CrashService : IDisposable
    {
        private readonly Process process;
        public readonly string Address;
        public readonly string CrashFile = Path.GetTempFileName();

        public CrashService()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            {
                root = root.Parent;
            }
            var dll = Path.Combine(root.FullName, "stubs", "CrashService", "bin", "Debug", "net10.0", "CrashService.dll");
            var port = ReporterClientTests.ClosedPort();
            Address = $"http://127.0.0.1:{port}/api/";
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port} --CrashFile \"{CrashFile}\"") { UseShellExecute = false });
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public ReporterClient NewClient()
        {
            var client = ReporterClientTests.NewClient();
            client.ServerAddress = Address;
            return client;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    // One stand-in serves every test class that needs it.
    [CollectionDefinition("CrashService")]
    public class CrashServiceCollection : ICollectionFixture<CrashService>
    {
    }

    [Collection("CrashService")]
    public class CrashServiceTests
    {
        private class NoMessageException : Exception
        {
            public override string Message => null;
        }

        private readonly CrashService service;

        public CrashServiceTests(CrashService service)
        {
            this.service = service;
        }

        [Fact]
        public void ReportIsRefusedWithoutAMessage()
        {
            var client = service.NewClient();
            Assert.True(client.Report(new Exception("one")));
            Assert.True(client.Report(CrashModel.Create(new Exception("two"), "TestApp", "2.1")));
            Assert.False(client.Report(new NoMessageException()));
            Assert.False(client.Report(new CrashModel { ApplicationName = "TestApp" }));
        }

        [Fact]
        public void LoadAndReportSendsAllAndEmptiesTheStore()
        {
            var client = service.NewClient();
            var first = Guid.NewGuid().ToString();
            var second = Guid.NewGuid().ToString();
            client.SaveToFile(new Exception(first));
            client.SaveToFile(new Exception(second));

            client.LoadAndReport();
            Assert.Equal(0, client.LoadFromFile().Count());
            var sent = File.ReadAllText(service.CrashFile);
            Assert.Contains(first, sent);
            Assert.Contains(second, sent);
        }

        [Fact]
        public void LoadAndReportKeepsAllWhenTheBatchIsRefused()
        {
            var client = service.NewClient();
            var good = Guid.NewGuid().ToString();
            client.SaveToFile(new Exception(good));
            client.SaveToFile(new NoMessageException());

            client.LoadAndReport();
            Assert.Equal(2, client.LoadFromFile().Count());
            Assert.DoesNotContain(good, File.ReadAllText(service.CrashFile));
        }
    }
}
