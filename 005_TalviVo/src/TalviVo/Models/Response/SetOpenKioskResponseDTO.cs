/*
 * Response for opening a kiosk. Its string fields start empty, numeroCaja is an int defaulting to
 * zero, and the other numeric fields are nullable, so an absent value stays null instead of zero.
 * The nested error object and the error class's own strings hold the failure code and description.
 */
namespace TalviVo.Models.Response
{
    public class SetOpenKioskResponseDTO
    {
        public string codigoRespuesta { get; set; } = string.Empty;
        public string mensaje { get; set; } = string.Empty;
        public string uuid { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it is null unless the response includes it.
        /// </summary>
        public error error { get; set; }
        public string fechaApertura{ get; set; } = string.Empty;
        public string acumulado { get; set; } = string.Empty;
        public int numeroCaja { get; set; }
        public string posicion { get; set; } = string.Empty;
        /// <summary>
        /// Backs montoInicio through a plain getter and setter, so the property behaves like an
        /// auto-property.
        /// </summary>
        private float? _montoInicio;
        public float? montoInicio 
        { 
            get => _montoInicio; 
            set => _montoInicio = value; 
        }
        public float? numId { get; set; }
        public int? idRegionTipoApertura { get; set; }
        public string code { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
    }

    public class error
    {
        public string codigoError { get; set; } = string.Empty;
        public string descError { get; set; } = string.Empty;
    }
}
