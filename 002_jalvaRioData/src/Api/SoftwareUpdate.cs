/*
 * An update for one software_id: its version, importance, release date, info link and optional
 * agreement (need_agreement with agreement_text). Unlike in Software, the timestamps here are
 * non-nullable, so a missing value reads as 0.
 */
using System.Collections.Generic;

namespace jalvaRio.Data.Api
{
    public class SoftwareUpdate
    {
        public string update_id { get; set; }
        public string software_id { get; set; }
        public string update_name { get; set; }
        public UpdateImportance importance { get; set; }
        public string description { get; set; }
        public string software_version { get; set; }
        public long release_date { get; set; }
        public string info_url { get; set; }
        public bool need_agreement { get; set; }
        public string agreement_text { get; set; }
        public long date_added { get; set; }
        public long date_updated { get; set; }

        /// <summary>
        /// Local state that stays false or null until set. Files holds the update's file entries.
        /// </summary>
        public bool Downloaded;
        public List<UpdateFile> Files;
    }

}
