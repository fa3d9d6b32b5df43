/*
 * Runs an update server in-process over a catalogue that the test builds. Softwares, Updates and
 * Files are kept in lists, and every Add call rewrites catalogue.json in Folder from all three.
 * The constructor writes the empty catalogue, starts UpdateServer on a free loopback port and
 * points Addresses.Server at it, so tests add their data afterwards through the Add methods.
 * Dispose stops the server before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using jalvaRio.Data;
using jalvaRio.Data.Api;
using jalvaRio.Stubs;
using Newtonsoft.Json;

namespace jalvaRio.Tests
{
    /// <summary>
    /// The stand-in update server, in-process, on a catalogue the test writes; Addresses.Server
    /// points at it, as the UpdateServer setting does for the programs.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "jalvaRioCatalogue-" + Guid.NewGuid().ToString("N"));
        public readonly List<Software> Softwares = new List<Software>();
        public readonly List<SoftwareUpdate> Updates = new List<SoftwareUpdate>();
        public readonly List<UpdateFile> Files = new List<UpdateFile>();
        public readonly UpdateServer Server;

        public TestServer()
        {
            int port = FreePort();
            Directory.CreateDirectory(Folder);
            Write();
            Server = new UpdateServer(port, Folder);
            Server.Start();
            Addresses.Server = String.Format("http://127.0.0.1:{0}", port);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener stops at once so
            // UpdateServer can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Adds a software with no architecture, which the server does not send.
        /// </summary>
        public void AddSoftware(string softwareId, string version)
        {
            Softwares.Add(new Software() { software_id = softwareId, software_name = "Software " + softwareId, curr_version = version });
            Write();
        }

        public SoftwareUpdate AddUpdate(string softwareId, string version)
        {
            // The update id comes from both arguments, e.g. app and 2.0 give upd-app-2.0, so
            // adding the same pair twice gives duplicate ids.
            var update = new SoftwareUpdate() { update_id = "upd-" + softwareId + "-" + version, software_id = softwareId, update_name = "Update " + version, description = "Version " + version, software_version = version };
            Updates.Add(update);
            Write();
            return update;
        }

        /// <summary>
        /// Adds a file to the update; with stored false the server lists it but has no payload.
        /// </summary>
        public UpdateFile AddFile(SoftwareUpdate update, string name, string content, bool is64Bit = false, bool stored = true)
        {
            var data = Encoding.UTF8.GetBytes(content);
            // The uppercase hex SHA-1 of the UTF-8 bytes, with dashes removed; it is also the
            // stored payload's file name.
            var hash = BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "");
            // Exactly one of the two architecture flags is set.
            var file = new UpdateFile() { update_id = update.update_id, file_hash = hash, file_name = name, size = data.Length, file_time = 1700000000, is_32_bit = !is64Bit, is_64_bit = is64Bit };
            if (stored)
            {
                // Payloads go to updates/<update_id>/<hash>.db under Folder; when stored is false,
                // only the catalogue entry is written.
                var dir = Path.Combine(Folder, "updates", update.update_id);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, hash + ".db"), data);
            }
            Files.Add(file);
            Write();
            return file;
        }

        void Write()
        {
            // Serializes one object with softwares, updates and files arrays, overwriting the
            // previous catalogue.
            File.WriteAllText(Path.Combine(Folder, "catalogue.json"), JsonConvert.SerializeObject(new { softwares = Softwares, updates = Updates, files = Files }));
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
