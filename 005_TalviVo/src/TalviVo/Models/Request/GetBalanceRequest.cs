/*
 * Carries the four inputs of a balance query; strings start empty and region at zero, so no field
 * is null.
 */
namespace TalviVo.Models.Request
{
    public class GetBalanceRequest
    {
        public string telefono { get; set; } = string.Empty;
        public string cuenta { get; set; } = string.Empty;
        public string plataforma { get; set; } = string.Empty;
        public int region { get; set; } = 0;
    }
}
