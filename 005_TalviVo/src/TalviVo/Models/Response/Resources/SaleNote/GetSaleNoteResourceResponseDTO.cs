/*
 * Nested response for generating a sales note: Envelope, Body, Apl_generarNotaVentaResponse, then
 * GenerarNotaVentaResponse with the result code, description and the invoice and order numbers as
 * strings. ControlData and DetailResponse sit beside the result. No property has an initializer,
 * so any level can be null.
 */
using System;

namespace TalviVo.Models.Response.Resources.SaleNote
{
    namespace TalviVo.Models.Response.Resources.SaleNote
    {
        /// <summary>
        /// The inner namespace repeats the outer one, so these types' full names are
        /// TalviVo.Models.Response.Resources.SaleNote.TalviVo.Models.Response.Resources.SaleNote,
        /// and a using directive or qualified reference must name that full path.
        /// </summary>
        public class GetSaleNoteResourceResponseDTO
        {
            public Envelope Envelope { get; set; }
        }

        public class ControlData
        {
            public string latency { get; set; }
            public string messageUUID { get; set; }
            /// <summary>
            /// A non-nullable DateTime, so it reads as DateTime.MinValue when the value is absent.
            /// </summary>
            public DateTime responseDate { get; set; }
            public string resultCode { get; set; }
            public string resultDesc { get; set; }
            public string sendBy { get; set; }
            public string version { get; set; }
        }

        public class DetailResponse
        {
            public string actor { get; set; }
            public string businessMeaning { get; set; }
            public string code { get; set; }
            public string description { get; set; }
            public string severityLevel { get; set; }
        }

        public class GenerarNotaVentaResponse
        {
            public string codigo { get; set; }
            public string descripcion { get; set; }
            /// <summary>
            /// facturaTemporal, numeroFactura and numeroOrden are all strings, kept as text even
            /// when numeric.
            /// </summary>
            public string facturaTemporal { get; set; }
            public string numeroFactura { get; set; }
            public string numeroOrden { get; set; }
        }

        public class Apl_generarNotaVentaResponse
        {
            public ControlData controlData { get; set; }
            public DetailResponse detailResponse { get; set; }
            public GenerarNotaVentaResponse generarNotaVentaResponse { get; set; }
        }

        public class Body
        {
            public Apl_generarNotaVentaResponse apl_generarNotaVentaResponse { get; set; }
        }

        public class Envelope
        {
            public Body Body { get; set; }
            public string NS { get; set; }
        }
    }
}
