/*
 * One file of an update, with its size, time, attributes, action, destination and 32/64-bit flags.
 * Downloader.DownloadFileAsync builds its remote path from update_id and file_hash.
 */
namespace jalvaRio.Data.Api
{
    public class UpdateFile
    {
        public long uf_id { get; set; }
        public string update_id { get; set; }
        public string file_hash { get; set; }
        public string file_name { get; set; }
        public long size { get; set; }
        public long file_time { get; set; }
        public uint attributes { get; set; }
        public string action { get; set; }
        public string destination { get; set; }
        public bool is_32_bit { get; set; }
        public bool is_64_bit { get; set; }

        /// <summary>
        /// Local progress flags. Both start false and are separate from the property-based data.
        /// </summary>
        public bool Downloaded;
        public bool Installed;
    }
}
