/*
 * Result of registering a payment. The root holds status strings, the folio data, an isValid flag
 * and two lists: paymentConcepts, one entry per concept charged, and paymentMethods, one entry per
 * means of payment. Strings start empty and numeric fields at zero, but both lists have no
 * initializer and are null unless set. Amounts use float, and dateTime is a long whose unit is not
 * fixed by this code.
 */
using System.Collections.Generic;

namespace TalviVo.Models.Response.Payments
{
    /// <summary>
    /// One charged concept, with its customer, account and billing identifiers as strings and its
    /// amounts, quantities and ids as numbers.
    /// </summary>
    public class paymentConcepts 
    {
        public int conceptId { get; set; }
        public int customerRegion { get; set; }
        public string conceptName { get; set; } = string.Empty;
        public string phoneNumber { get; set; } = string.Empty;
        public string account { get; set; } = string.Empty;
        public string customerName { get; set; } = string.Empty;
        public string folioEcac { get; set; } = string.Empty;
        public string invoiceSap { get; set; } = string.Empty;
        public string accountingDoc { get; set; } = string.Empty;
        public string sporadicClient { get; set; } = string.Empty;
        public string collectionStatus { get; set; } = string.Empty;
        public string segmentflag { get; set; } = string.Empty;
        public string accountType { get; set; } = string.Empty;
        public string segmentBalance { get; set; } = string.Empty;
        public string reasonInfo { get; set; } = string.Empty;
        public string telecomOverdues { get; set; } = string.Empty;
        /// <summary>
        /// unitAmount, quantity and totalWithTax are separate fields; no code here derives
        /// totalWithTax from the other two.
        /// </summary>
        public float unitAmount { get; set; }
        public int quantity { get; set; }
        public float totalWithTax { get; set; }
        public int cycleBilling { get; set; }
        public int paymentBes { get; set; }
        public string orderId { get; set; } = string.Empty;
        public string userId { get; set; } = string.Empty;
        public int centerId { get; set; }
        public long dateTime { get; set; }
        public string paymentType { get; set; }= string.Empty;
        public int seqPayment { get; set; }
        /// <summary>
        /// folio is an int, while folioIni and folioEnd are strings, so comparing them needs a
        /// conversion.
        /// </summary>
        public int folio { get; set; }
        public string folioIni { get; set; }= string.Empty;
        public string folioEnd { get; set; }= string.Empty;
        public string originalAccount { get; set; }= string.Empty;
        public string status { get; set; }= string.Empty;
        public string statusBes { get; set; }= string.Empty;
        public int regionId { get; set; }
    }
    /// <summary>
    /// One payment method, with its sequence id, status, authorization, percentage, amount and
    /// payment type.
    /// </summary>
    public class paymentMethods
    {
        public int idSeqPayment { get; set; }
        public string status { get; set; } = string.Empty;
        public string authorization { get; set; } = string.Empty;
        public int percentage { get; set; }
        public float importFp { get; set; }
        public string paymentType { get; set; } = string.Empty;
    }

    public class SetRegisterPaymentResponseDTO
    {
        public string code { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
        public string uuid { get; set; } = string.Empty;
        public int regionId { get; set; }
        public string typeFolio { get; set; } = string.Empty;
        public int folioSicatel { get; set; }
        public string printNum { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
        /// <summary>
        /// A bool with no initializer, so it is false unless set.
        /// </summary>
        public bool isValid { get; set; }
        /// <summary>
        /// Both lists are null unless set, so check for null before iterating or counting them.
        /// </summary>
        public List<paymentConcepts> paymentConcepts { get; set; }
        public List<paymentMethods> paymentMethods { get; set; }
    }
}
