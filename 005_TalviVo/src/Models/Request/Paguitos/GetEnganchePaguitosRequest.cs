/*
 * Carries one reference string, which is null until assigned.
 */
namespace TalviVo.Models.Request.Paguitos
{
    public class GetEnganchePaguitosRequest
    {
        public string reference { get; set; }
    }
}
