/*
 * Flat response shape whose twenty-four properties are all strings with no initializer. Amounts,
 * dates, identifiers and status values are therefore kept as text, and any field absent from the
 * input stays null.
 */
namespace TalviVo.Models.Response.Paguitos
{
    public class GetEnganchePaguitosResponseDTO
    {
        public string code { get; set; }
        /// <summary>
        /// montoAdelanto, montoCuota, totalEnganche and the other money fields are text, so any
        /// arithmetic on them must parse them first and handle null.
        /// </summary>
        public string montoAdelanto { get; set; }
        public string fechaHora { get; set; }
        public string nombreCompleto { get; set; }
        public string RFC { get; set; }
        public string nombreProducto { get; set; }
        public string prestamoGenerado { get; set; }
        public string numeroReferencia { get; set; }
        public string aportacionVoluntaria { get; set; }
        public string id { get; set; }
        public string canal { get; set; }
        public string condicionPago { get; set; }
        public string cuotas { get; set; }
        public string brokerId { get; set; }
        public string enganchePagado { get; set; }
        public string skuProducto { get; set; }
        public string numeroCuenta { get; set; }
        public string IMEI { get; set; }
        public string message { get; set; }
        public string fechaHoraAlta { get; set; }
        public string montoCuota { get; set; }
        public string totalEnganche { get; set; }
        public string region { get; set; }
        public string status { get; set; }
    }
}
