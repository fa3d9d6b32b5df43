using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace jalvaRio.Data.Api
{
    /// <summary>
    /// Calls the update server at Addresses.Server. A failed request or an unreachable server
    /// comes back as a response with Error SYSTEM_EXCEPTION, never as a throw.
    /// </summary>
    public class UpdateClient
    {
        private HttpClient m_HttpClient = null;

        public UpdateClient()
        {
            m_HttpClient = new HttpClient();
            // BaseAddress is read from Addresses.Server only here, so changing Addresses.Server
            // later affects only clients created after the change.
            m_HttpClient.BaseAddress = new Uri(Addresses.Server);
        }

        public Task<ApiListResponse<Software>> GetSoftwaresAsync()
        {
            return SendAsync<ApiListResponse<Software>>(() => m_HttpClient.GetAsync(Addresses.GetSoftwares));
        }

        public Task<ApiSingleResponse<SoftwareUpdate>> GetUpdateAsync(string softwareId, string machineId)
        {
            // A null machineId is sent as an empty value. A null softwareId makes
            // Uri.EscapeDataString throw here, before SendAsync, so that exception reaches the
            // caller instead of becoming SYSTEM_EXCEPTION.
            var address = String.Format("{0}?software_id={1}&machine_id={2}", Addresses.GetUpdates, Uri.EscapeDataString(softwareId), Uri.EscapeDataString(machineId ?? ""));
            return SendAsync<ApiSingleResponse<SoftwareUpdate>>(() => m_HttpClient.GetAsync(address));
        }

        public Task<ApiListResponse<UpdateFile>> GetUpdateFilesAsync(string updateId)
        {
            var address = String.Format("{0}?update_id={1}", Addresses.GetUpdateFiles, Uri.EscapeDataString(updateId));
            return SendAsync<ApiListResponse<UpdateFile>>(() => m_HttpClient.GetAsync(address));
        }

        public Task<GenericResponse> ReportUpdateInstalledAsync(string updateId, string machineId, string result)
        {
            var report = new { update_id = updateId, machine_id = machineId, result = result };
            return SendAsync<GenericResponse>(() => m_HttpClient.PostAsJsonAsync(Addresses.ReportUpdateInstalled, report));
        }

        public Task<GenericResponse> RegisterMachineAsync(Machine machine)
        {
            return SendAsync<GenericResponse>(() => m_HttpClient.PostAsJsonAsync(Addresses.RegisterMachine, machine));
        }

        public Task<GenericResponse> UpdateMachineAsync(Machine machine)
        {
            return SendAsync<GenericResponse>(() => m_HttpClient.PostAsJsonAsync(Addresses.UpdateMachine, machine));
        }

        /// <summary>
        /// The request is passed as a delegate so that exceptions thrown while starting it are
        /// caught too. A non-success status does not throw: its body is still read as T, so the
        /// server's own error reply comes through.
        /// </summary>
        private static async Task<T> SendAsync<T>(Func<Task<HttpResponseMessage>> request) where T : GenericResponse, new()
        {
            try
            {
                using (var response = await request())
                {
                    return await response.Content.ReadAsAsync<T>();
                }
            }
            catch (Exception ex)
            {
                // The new() constraint lets the failure be built as the caller's own response
                // type.
                return new T() { Error = ErrorCodes.SYSTEM_EXCEPTION, ErrorMessage = ex.Message };
            }
        }
    }
}
