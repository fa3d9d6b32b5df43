/*
 * Software entry describing identity, description, detection (detection_method plus
 * detection_value), current version, architecture, settings text and nullable timestamps.
 */
namespace jalvaRio.Data.Api
{
    public class Software
    {
        public string software_id { get; set; }
        public string software_name { get; set; }
        public string description { get; set; }
        public Detection detection_method { get; set; }
        public string detection_value { get; set; }
        public string curr_version { get; set; }
        public SoftwareArch arch { get; set; }
        public string settings { get; set; }
        public long? date_added { get; set; }
        public long? date_updated { get; set; }

        /// <summary>
        /// Update and InstallPath are plain fields kept apart from the property-based data, and
        /// they stay null until assigned.
        /// </summary>
        public SoftwareUpdate Update;
        public string InstallPath;
    }
}
