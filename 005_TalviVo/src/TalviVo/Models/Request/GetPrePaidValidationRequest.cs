/*
 * Carries six inputs for a prepaid validation; every string starts empty and both integers at
 * zero, so no field is null.
 */
namespace TalviVo.Models.Request
{
    public class GetPrePaidValidationRequest
    {
        public string phone { get; set; } = string.Empty;
        public string folio { get; set; } = string.Empty;
        public int idconcept { get; set; } = 0;
        public string button { get; set; } = string.Empty;
        public int amount { get; set; } = 0;
        public string position { get; set; } = string.Empty;
    }
}
