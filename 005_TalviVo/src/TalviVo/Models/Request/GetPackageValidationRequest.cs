/*
 * Carries three inputs for a package validation; strings default to empty and idPackage to zero.
 */
namespace TalviVo.Models.Request
{
    public class GetPackageValidationRequest 
    {
        public string folioSicatel { get; set; } = string.Empty;
        public string phone { get; set; } = string.Empty;
        public int idPackage { get; set; } = 0;
    }
}
