/*
 * Nested response for reserving resources: Envelope, Body, Apl_reservarRecursoResponse, then
 * ReservarRecursoResponse with the reservation id and a list of Recurso entries. Unlike the
 * resource query's single Recurso, this one has only cantidad, serie and sku and comes as a list.
 * No property has an initializer, so each level and the list itself may be null.
 */
using System;
using System.Collections.Generic;

namespace TalviVo.Models.Response.Resources.Reservation
{
    public class GetReservationResourceResponseDTO
    {
        public Envelope Envelope { get; set; }
    }

    public class ControlData
    {
        public string latency { get; set; }
        public string messageUUID { get; set; }
        /// <summary>
        /// A non-nullable DateTime, which defaults to DateTime.MinValue rather than null.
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

    public class Recurso
    {
        /// <summary>
        /// The quantity is text, so it must be parsed before use as a number.
        /// </summary>
        public string cantidad { get; set; }
        public string serie { get; set; }
        public string sku { get; set; }
    }

    public class ReservarRecursoResponse
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public string idReservacion { get; set; }
        /// <summary>
        /// The list is null unless supplied; an empty reservation and a missing list are distinct
        /// cases.
        /// </summary>
        public List<Recurso> recurso { get; set; }
    }

    public class Apl_reservarRecursoResponse
    {
        public ControlData controlData { get; set; }
        public DetailResponse detailResponse { get; set; }
        public ReservarRecursoResponse reservarRecursoResponse { get; set; }
    }

    public class Body
    {
        public Apl_reservarRecursoResponse apl_reservarRecursoResponse { get; set; }
    }

    public class Envelope
    {
        public Body Body { get; set; }
        public string NS { get; set; }
    }
}
