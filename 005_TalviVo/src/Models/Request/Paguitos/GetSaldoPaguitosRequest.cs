/*
 * Same shape as the enganche request: one reference, null unless set.
 */
namespace TalviVo.Models.Request.Paguitos
{
    public class GetSaldoPaguitosRequest
    {
        public string reference { get; set; }
    }
}
