using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using jalvaRio.Data.Api;
using Xunit;

namespace jalvaRio.Tests
{
    public class ApiTests : IDisposable
    {
        readonly TestServer m_Server = new TestServer();

        public void Dispose()
        {
            m_Server.Dispose();
        }

        [Fact]
        public async Task UpdateClientReachesTheServer()
        {
            m_Server.AddSoftware("app-1", "2.0.0.0");
            var update = m_Server.AddUpdate("app-1", "2.0.0.0");
            m_Server.AddFile(update, "app.txt", "payload");
            // Created after the server is set up, since the client reads Addresses.Server only
            // when constructed.
            var client = new UpdateClient();

            var softwares = await client.GetSoftwaresAsync();
            Assert.True(softwares.IsSuccess);
            Assert.Equal("app-1", softwares.data.Single().software_id);

            var found = await client.GetUpdateAsync("app-1", "m-1");
            Assert.True(found.IsSuccess);
            Assert.Equal("2.0.0.0", found.data.software_version);
            // An unknown software id gives a failed response, not an exception.
            Assert.False((await client.GetUpdateAsync("app-2", "m-1")).IsSuccess);

            var files = await client.GetUpdateFilesAsync(update.update_id);
            Assert.Equal(new[] { "app.txt" }, files.data.Select(f => f.file_name));

            Assert.True((await client.ReportUpdateInstalledAsync(update.update_id, "m-1", "Success")).IsSuccess);
            // Single() also checks that exactly one report was recorded.
            var report = m_Server.Server.Reports.Single();
            Assert.Equal(new[] { update.update_id, "m-1", "Success" }, new[] { report.update_id, report.machine_id, report.result });

            var machine = new Machine() { machine_id = "m-1", machine_name = "box", os_info = "os", client_version = "1.0" };
            Assert.True((await client.RegisterMachineAsync(machine)).IsSuccess);
            // The same machine_id is sent again, and the server must keep the latest values.
            machine.client_version = "1.1";
            Assert.True((await client.UpdateMachineAsync(machine)).IsSuccess);
            Assert.Equal("1.1", m_Server.Server.Machines["m-1"].client_version);
        }

        [Fact]
        public async Task UnreachableServerGivesSystemException()
        {
            // Nothing listens on this port, so the connection fails and SendAsync turns the
            // exception into SYSTEM_EXCEPTION. Addresses.Server is static, so clients created
            // later also use this address.
            Addresses.Server = String.Format("http://127.0.0.1:{0}", TestServer.FreePort());

            var response = await new UpdateClient().GetSoftwaresAsync();

            Assert.False(response.IsSuccess);
            Assert.Equal(ErrorCodes.SYSTEM_EXCEPTION, response.Error);
            Assert.False(String.IsNullOrEmpty(response.ErrorMessage));
        }

        [Fact]
        public async Task DownloaderWritesTheFileWithProgress()
        {
            var update = m_Server.AddUpdate("app-1", "2.0.0.0");
            var content = new string('x', 100000);
            var file = m_Server.AddFile(update, "big.txt", content);
            var lost = m_Server.AddFile(update, "lost.txt", "not on the server", stored: false);
            var downloader = new Downloader();
            long reported = 0;
            // done is added up, so each report gives the bytes of that step: for 100000 bytes the
            // steps must sum to 100000.
            downloader.OnDownloadProgress += (total, done, percent) => reported += done;
            var target = Path.Combine(m_Server.Folder, "download.txt");

            Assert.Equal(content.Length, await downloader.DownloadFile(update.update_id, file.file_hash, target));
            Assert.Equal(content, File.ReadAllText(target));
            Assert.Equal(content.Length, reported);

            // A file missing on the server gives 0 bytes, not an exception.
            Assert.Equal(0, await downloader.DownloadFile(update.update_id, lost.file_hash, target));
        }
    }
}
