/*
 * Holds the update server's base address and the relative endpoint paths. Every path starts with
 * the shared Prefix. The server address comes from the UpdateServer app setting.
 */
using System.Configuration;

namespace jalvaRio.Data.Api
{
    internal class Addresses
    {
        public const string Prefix = "/api/v2_1";

        /// <summary>
        /// If the UpdateServer app setting is missing, this falls back to a built-in address.
        /// Downloader reads this value once, when each instance is constructed.
        /// </summary>
        public static string Server = ConfigurationManager.AppSettings["UpdateServer"] ?? "https://update.example";

        public static string GetSoftwares = $"{Prefix}/GetSoftwares";
        public static string GetUpdates = $"{Prefix}/GetUpdates";
        public static string GetUpdateFiles = $"{Prefix}/GetUpdateFiles";
        public static string ReportUpdateInstalled = $"{Prefix}/ReportUpdateInstalled";
        public static string RegisterMachine = $"{Prefix}/RegisterMachine";
        public static string UpdateMachine = $"{Prefix}/UpdateMachine";
    }
}
