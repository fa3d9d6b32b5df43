// Stand-in for the update server, which can't be had here: not part of jalvaRio.
// It answers every address in jalvaRio.Data.Api.Addresses and serves
// /updates/{update_id}/{file_hash}.db, all from a catalogue folder: catalogue.json (softwares,
// updates and files) and the payloads at updates/{update_id}/{file_hash}.db. Machine
// registrations and install reports are kept and printed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using jalvaRio.Data.Api;
using Newtonsoft.Json;

namespace jalvaRio.Stubs
{
    public class InstallReport
    {
        public string update_id { get; set; }
        public string machine_id { get; set; }
        public string result { get; set; }
    }

    public class UpdateServer : IDisposable
    {
        class Catalogue
        {
            public List<Software> softwares = new List<Software>();
            public List<SoftwareUpdate> updates = new List<SoftwareUpdate>();
            public List<UpdateFile> files = new List<UpdateFile>();
        }

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly string m_Folder;

        public ConcurrentDictionary<string, Machine> Machines { get; } = new ConcurrentDictionary<string, Machine>();
        public ConcurrentQueue<InstallReport> Reports { get; } = new ConcurrentQueue<InstallReport>();

        public UpdateServer(int port, string catalogueFolder)
        {
            m_Folder = Path.GetFullPath(catalogueFolder);
            m_Listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: UpdateServer.exe PORT CATALOGUE_FOLDER");
                Environment.Exit(2);
            }

            var server = new UpdateServer(Int32.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Update server on http://127.0.0.1:{0}/ serving {1}", args[0], server.m_Folder);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(() => Listen());
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error answering {0}: {1}", context.Request.Url, ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var catalogue = JsonConvert.DeserializeObject<Catalogue>(File.ReadAllText(Path.Combine(m_Folder, "catalogue.json")));

            if (path == Addresses.GetSoftwares)
            {
                Reply(context, new ApiListResponse<Software>() { Status = "Ok", data = catalogue.softwares, total_records = catalogue.softwares.Count });
            }
            else if (path == Addresses.GetUpdates)
            {
                var update = catalogue.updates
                    .Where(u => u.software_id == request.QueryString["software_id"])
                    .OrderByDescending(u => new Version(u.software_version))
                    .FirstOrDefault();
                if (update == null)
                {
                    Reply(context, Failure("No update found"), HttpStatusCode.NotFound);
                }
                else
                {
                    Reply(context, new ApiSingleResponse<SoftwareUpdate>() { Status = "Ok", data = update });
                }
            }
            else if (path == Addresses.GetUpdateFiles)
            {
                var files = catalogue.files.Where(f => f.update_id == request.QueryString["update_id"]).ToList();
                Reply(context, new ApiListResponse<UpdateFile>() { Status = "Ok", data = files, total_records = files.Count });
            }
            else if (path == Addresses.ReportUpdateInstalled)
            {
                var report = ReadBody<InstallReport>(request);
                Reports.Enqueue(report);
                Console.WriteLine("Update {0} installed on machine {1}: {2}", report.update_id, report.machine_id, report.result);
                Reply(context, Success());
            }
            else if (path == Addresses.RegisterMachine)
            {
                var machine = ReadBody<Machine>(request);
                Machines[machine.machine_id] = machine;
                Console.WriteLine("Machine {0} registered: {1}, {2}, version {3}", machine.machine_id, machine.machine_name, machine.os_info, machine.client_version);
                Reply(context, Success());
            }
            else if (path == Addresses.UpdateMachine)
            {
                var machine = ReadBody<Machine>(request);
                if (!Machines.ContainsKey(machine.machine_id))
                {
                    Reply(context, Failure("Unknown machine"), HttpStatusCode.NotFound);
                    return;
                }
                Machines[machine.machine_id] = machine;
                Console.WriteLine("Machine {0} updated: {1}, {2}, version {3}", machine.machine_id, machine.machine_name, machine.os_info, machine.client_version);
                Reply(context, Success());
            }
            else if (path.StartsWith("/updates/") && File.Exists(m_Folder + path))
            {
                using (var file = File.OpenRead(m_Folder + path))
                {
                    context.Response.ContentLength64 = file.Length;
                    file.CopyTo(context.Response.OutputStream);
                }
            }
            else
            {
                Reply(context, Failure("Not found: " + path), HttpStatusCode.NotFound);
            }
        }

        private static T ReadBody<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
            }
        }

        private static GenericResponse Success()
        {
            return new GenericResponse() { Status = "Ok", Error = ErrorCodes.SUCCESS };
        }

        private static GenericResponse Failure(string message)
        {
            return new GenericResponse() { Status = "Error", Error = ErrorCodes.UNKNOWN, ErrorMessage = message };
        }

        private static void Reply(HttpListenerContext context, object response, HttpStatusCode status = HttpStatusCode.OK)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
