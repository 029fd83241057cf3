/*
 * Nested response for a document query: Envelope, Body, Apl_consultarDocumentoResponse, then
 * ConsultarDocumentoResponse with the result code, description, folio number and a url.
 * ControlData and DetailResponse carry the metadata beside it. Every reference starts null, so
 * callers must check each level.
 */
using System;

namespace TalviVo.Models.Response.Resources.SaleNoteConsult
{
    public class GetSaleNoteConsultResponseDTO
    {
        public Envelope Envelope { get; set; }
    }

    public class ConsultarDocumentoResponse
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public string numeroFolio { get; set; }
        public string url { get; set; }
    }

    public class ControlData
    {
        public string latency { get; set; }
        public string messageUUID { get; set; }
        /// <summary>
        /// A non-nullable DateTime, which is DateTime.MinValue when no date is given.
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

    public class Apl_consultarDocumentoResponse
    {
        public ConsultarDocumentoResponse consultarDocumentoResponse { get; set; }
        public ControlData controlData { get; set; }
        public DetailResponse detailResponse { get; set; }
    }

    public class Body
    {
        public Apl_consultarDocumentoResponse apl_consultarDocumentoResponse { get; set; }
    }

    /// <summary>
    /// This Envelope carries only Body, with no NS property as in the sibling namespaces.
    /// </summary>
    public class Envelope
    {
        public Body Body { get; set; }
    }
}
