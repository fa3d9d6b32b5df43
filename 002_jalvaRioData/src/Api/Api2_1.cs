/*
 * Response types that each add one payload (a software list, a single update or a file list) to
 * the status fields inherited from GenericResponse.
 */
using System.Collections.Generic;

namespace jalvaRio.Data.Api
{
    public class SoftwareResp2 : GenericResponse
    {
        public List<Software> Softwares { get; set; }
    }

    public class UpdateResp2 : GenericResponse
    {
        public SoftwareUpdate Update { get; set; }
    }

    public class UpdateFilesResp2 : GenericResponse
    {
        public List<UpdateFile> Files { get; set; }
    }

}
