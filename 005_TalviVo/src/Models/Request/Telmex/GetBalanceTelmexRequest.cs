/*
 * Pairs an integer folioSicatel with a phone that is null until set.
 */
namespace TalviVo.Models.Request.Telmex
{
    public class GetBalanceTelmexRequest
    {
        public int folioSicatel { get; set; }
        public string phone { get; set; }
    }
}
