/*
 * Machine record holding the identifier, name, client version and OS info as strings. Both
 * timestamps are nullable longs and may be unset.
 */
namespace jalvaRio.Data.Api
{
    public class Machine
    {
        public string machine_id { get; set; }
        public string machine_name { get; set; }
        public string client_version { get; set; }
        public string os_info { get; set; }
        public long? date_added { get; set; }
        public long? date_updated { get; set; }
    }

}
