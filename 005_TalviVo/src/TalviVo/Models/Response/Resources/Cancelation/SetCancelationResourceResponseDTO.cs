/*
 * Nested response for a reservation cancellation. The root holds an Envelope whose Body holds
 * Apl_cancelarReservacionResponse, which groups the result code and description with a ControlData
 * block and a DetailResponse block. Reading the result follows
 * Envelope.Body.apl_cancelarReservacionResponse.cancelarReservacionResponse, and any link can be
 * null. Envelope, Body, ControlData and DetailResponse are declared again in the sibling
 * namespaces, so they are distinct types despite equal names.
 */
using System;

namespace TalviVo.Models.Response.Resources.Cancelation
{
    public class SetCancelationResourceResponseDTO
    {
        public Envelope Envelope { get; set; }
    }

    public class CancelarReservacionResponse
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
    }

    public class ControlData
    {
        public string latency { get; set; }
        public string messageUUID { get; set; }
        /// <summary>
        /// Being a non-nullable DateTime, it holds DateTime.MinValue when no date is supplied,
        /// never null.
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

    public class Apl_cancelarReservacionResponse
    {
        public CancelarReservacionResponse cancelarReservacionResponse { get; set; }
        public ControlData controlData { get; set; }
        public DetailResponse detailResponse { get; set; }
    }

    public class Body
    {
        public Apl_cancelarReservacionResponse apl_cancelarReservacionResponse { get; set; }
    }

    public class Envelope
    {
        public Body Body { get; set; }
        public string NS { get; set; }
    }
}
