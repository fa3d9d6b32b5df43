/*
 * Generic envelopes that carry either one item, or a list together with a total_records count, on
 * top of the standard status fields.
 */
using System.Collections.Generic;

namespace jalvaRio.Data.Api
{
    public class ApiSingleResponse<T> : GenericResponse
    {
        public T data { get; set; }
    }

    public class ApiListResponse<T> : GenericResponse
    {
        public List<T> data { get; set; }
        public int total_records { get; set; }
    }
}
