/*
 * Status envelope. IsSuccess is true only when Status exactly equals "Ok", case-sensitively.
 */
namespace jalvaRio.Data.Api
{
    public class GenericResponse
    {
        public string Status { get; set; }
        public ErrorCodes Error { get; set; }
        public string ErrorMessage { get; set; }

        public bool IsSuccess => Status == "Ok";
    }

}
