/*
 * Three flat classes sharing a namespace. saldos holds an account statement entirely as strings
 * that start empty, so absent values read as "" rather than null and numbers must be parsed.
 * detail describes one concept request with typed id, amount and region. data records three
 * integer timings plus transaction and result text.
 */
namespace TalviVo.Models.Response
{
    /// <summary>
    /// Amounts, dates, limits and statuses are all strings initialized to empty, so an empty string
    /// means the value was never filled.
    /// </summary>
    public class saldos
    {
        public string code { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
        public string uuid { get; set; } = string.Empty;
        public string saldoEstmAlDia { get; set; } = string.Empty;
        public string saldoAPagar { get; set; } = string.Empty;
        public string telcomVencido { get; set; } = string.Empty;
        public string limiteConsumo { get; set; } = string.Empty;
        public string errorReactivacion1 { get; set; } = string.Empty;
        public string errorReactivacion2 { get; set; } = string.Empty;
        public string indicadorSegmento { get; set; } = string.Empty;
        public string saldoSegmento { get; set; } = string.Empty;
        public string motivoInfo { get; set; } = string.Empty;
        public string actualOtrosServ { get; set; } = string.Empty;
        public string actualServTerceros { get; set; } = string.Empty;
        public string actualTelecomunicaciones { get; set; } = string.Empty;
        public string actualTotal { get; set; } = string.Empty;
        public string cicloFacturacion { get; set; } = string.Empty;
        public string total120Dias { get; set; } = string.Empty;
        public string claseDeCredito { get; set; } = string.Empty;
        public string cuenta { get; set; } = string.Empty;
        public string cuentaPadre { get; set; } = string.Empty;
        public string estatusDeCobranza { get; set; } = string.Empty;
        public string estatusDeCuenta { get; set; } = string.Empty;
        public string fechaDeAlta { get; set; } = string.Empty;
        /// <summary>
        /// fechaFact1–4, ultimaFechaFact1–4 and importeFactura1–4 each come as four numbered slots
        /// of text; nothing here links or orders them.
        /// </summary>
        public string fechaFact1 { get; set; } = string.Empty;
        public string fechaFact2 { get; set; } = string.Empty;
        public string fechaFact3 { get; set; } = string.Empty;
        public string fechaFact4 { get; set; } = string.Empty;
        public string fechaUltimoPago { get; set; } = string.Empty;
        public string importe { get; set; } = string.Empty;
        public string importeFactura1 { get; set; } = string.Empty;
        public string importeFactura2 { get; set; } = string.Empty;
        public string importeFactura3 { get; set; } = string.Empty;
        public string importeFactura4 { get; set; } = string.Empty;
        public string limiteConsumoTotalSprep { get; set; } = string.Empty;
        /// <summary>
        /// Each period group (delMes, treinta, sesenta, noventa and cientoVeinte días) has four
        /// columns: OtrosServSymetix, ServTerceros, Telecomunicaciones and Total. Total is its own
        /// field, not summed from the other three by this code.
        /// </summary>
        public string delMesOtrosServSymetix { get; set; } = string.Empty;
        public string delMesServTerceros { get; set; } = string.Empty;
        public string delMesTelecomunicaciones { get; set; } = string.Empty;
        public string delMesTotal { get; set; } = string.Empty;
        public string nombreCliente { get; set; } = string.Empty;
        public string noventaDiasOtrosServSymetix { get; set; } = string.Empty;
        public string noventaDiasServTerceros { get; set; } = string.Empty;
        public string noventaDiasTelecomunicaciones { get; set; } = string.Empty;
        public string noventaDiasTotal { get; set; } = string.Empty;
        public string saldoEstimado { get; set; } = string.Empty;
        public string saldoPenalizado { get; set; } = string.Empty;
        public string sesentaDiasOtrosServSymetix { get; set; } = string.Empty;
        public string sesentaDiasServTerceros { get; set; } = string.Empty;
        public string sesentaDiasTelecomunicaciones { get; set; } = string.Empty;
        public string sesentaDiasTotal { get; set; } = string.Empty; 
        public string sprepToJavaName { get; set; } = string.Empty;
        public string telefono { get; set; } = string.Empty;
        public string tipoDeCuenta { get; set; } = string.Empty;
        public string treintaDiasOtrosServSymetix { get; set; } = string.Empty;
        public string treintaDiasServTerceros { get; set; } = string.Empty;
        public string treintaDiasTelecomunicaciones { get; set; } = string.Empty;
        public string treintaDiasTotal { get; set; } = string.Empty;
        public string region { get; set; } = string.Empty;
        /// <summary>
        /// mensajeError1 and mensajeError2 are separate from errorReactivacion1 and
        /// errorReactivacion2; each is its own string.
        /// </summary>
        public string mensajeError1 { get; set; } = string.Empty;
        public string mensajeError2 { get; set; } = string.Empty;
        public string cientoVeinteDiasOtrosServSymetix { get; set; } = string.Empty;
        public string cientoVeinteDiasServTerceros { get; set; } = string.Empty;
        public string cientoVeinteDiasTelecomunicaciones { get; set; } = string.Empty;
        public string cientoVeinteDiasTotal { get; set; } = string.Empty;
        public string plataforma { get; set; } = string.Empty;
        public string ultimaFechaFact1 { get; set; } = string.Empty;
        public string ultimaFechaFact2 { get; set; } = string.Empty;
        public string ultimaFechaFact3 { get; set; } = string.Empty;
        public string ultimaFechaFact4 { get; set; } = string.Empty;
    }

    /// <summary>
    /// One concept request: numeric id, float amount and region, with its text fields starting
    /// empty.
    /// </summary>
    public class detail
    {
        public int idConcept { get; set; }
        /// <summary>
        /// A float, so decimal amounts such as cents are stored in binary floating point.
        /// </summary>
        public float amount { get; set; }
        public int customerRegion { get; set; }
        public string material { get; set; } = string.Empty;
        public string reasonRequest { get; set; } = string.Empty;
        public string keyPackage { get; set; } = string.Empty;
        public string phoneNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result record with three integer timings that default to zero, plus a transaction id and
    /// result text that start empty.
    /// </summary>
    public class data
    {
        public int tiempoVendeta { get; set; }
        public int tiempoTE { get; set; }
        /// <summary>
        /// tiempoTotal is stored, not computed from tiempoVendeta and tiempoTE by this class.
        /// </summary>
        public int tiempoTotal { get; set; }
        public string idTransaccion { get; set; } = string.Empty;
        public string telefono { get; set; } = string.Empty;
        public string resultado { get; set; } = string.Empty;
        public string mensajeResultado { get; set; } = string.Empty;
    }
}
