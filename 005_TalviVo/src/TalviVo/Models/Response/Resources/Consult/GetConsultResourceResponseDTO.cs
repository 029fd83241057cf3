/*
 * Nested response for a resource query, following the path Envelope, Body,
 * apl_consultarRecursoResponse, consultarRecursoResponse, recurso. Each level holds its child as a
 * reference with no initializer, so a missing level leaves null below it. ControlData and
 * DetailResponse sit beside the result and carry message metadata and detail codes. Same-named
 * types in the sibling namespaces are separate classes, so a type from one namespace cannot be
 * assigned to the property of another.
 */
using System;

namespace TalviVo.Models.Response.Resources.Consult
{
    public class GetConsultResourceResponseDTO
    {
        public Envelope Envelope { get; set; }
    }

    public class Envelope
    {
        public Body Body { get; set; }
        public string NS { get; set; }
    }

    public class AplConsultarRecursoResponse
    {
        public ConsultarRecursoResponse consultarRecursoResponse { get; set; }
        public ControlData controlData { get; set; }
        public DetailResponse detailResponse { get; set; }
    }

    public class Body
    {
        public AplConsultarRecursoResponse apl_consultarRecursoResponse { get; set; }
    }

    public class ConsultarRecursoResponse
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
        /// <summary>
        /// Null unless supplied; it holds one item's descriptive fields.
        /// </summary>
        public Recurso recurso { get; set; }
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

    /// <summary>
    /// Every field, including disponibilidad and requiereSerie, is a string, so counts and flags
    /// must be parsed by the reader.
    /// </summary>
    public class Recurso
    {
        public string categoria { get; set; }
        public string descripcion { get; set; }
        public string disponibilidad { get; set; }
        public string marca { get; set; }
        public string modelo { get; set; }
        public string requiereSerie { get; set; }
        public string sector { get; set; }
        public string sku { get; set; }
        public string subcategoria { get; set; }
    }
}
