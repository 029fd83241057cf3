/*
 * Carries one text field, fondoInicio, which defaults to empty rather than null.
 */
namespace TalviVo.Models.Request
{
    public class SetOpenKioskRequest
    {
        public string fondoInicio { get; set; } = string.Empty;
    }
}
