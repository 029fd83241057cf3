/*
 * Describes one payment registration: header fields for folio and date, a list of paymentConcepts
 * for the items charged and a list of paymentMethods for how they are paid. Strings start empty
 * and numbers start at zero. Neither list has an initializer, so both are null until a caller
 * assigns them.
 */
using System.Collections.Generic;

namespace TalviVo.Models.Request
{
    public class SetRegisterPaymentRequest
    {
        public string typeFolio { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other header fields this is an int, so an unset folio reads as 0, not as
        /// empty text.
        /// </summary>
        public int folioSicatel { get; set; }
        public bool isNewRegister { get; set; }
        public string actDate { get; set; } = string.Empty;
        /// <summary>
        /// Null unless assigned, so check for null or set a new list before iterating.
        /// </summary>
        public List<paymentConcepts> paymentConcepts { get; set; }
        public List<paymentMethods> paymentMethods { get; set; }
    }

    /// <summary>
    /// Shares its name with the list property above, and C# picks the type or the property from
    /// context.
    /// </summary>
    public class paymentConcepts
    {
        public int conceptId { get; set; } = 0;
        public string conceptName { get; set; } = string.Empty;
        public string phoneNumber { get; set; } = string.Empty;
        public string account { get; set; } = string.Empty;
        public string customerName { get; set; } = string.Empty;
        public string folioEcac { get; set; } = string.Empty;
        public int customerRegion { get; set; } = 0;
        public float unitAmount { get; set; } = 0;
        public int quantity { get; set; } = 0;
        /// <summary>
        /// Not computed from unitAmount and quantity: with unitAmount 50 and quantity 3, this stays
        /// 0 until the caller sets it.
        /// </summary>
        public float totalWithTax { get; set; } = 0;
        public string invoiceSap { get; set; } = string.Empty;
        public string sporadicClient { get; set; } = string.Empty;
        public string collectionStatus { get; set; } = string.Empty;
        public string segmentflag { get; set; } = string.Empty;
        public string accountType { get; set; } = string.Empty;
        public string segmentBalance { get; set; } = string.Empty;
        public string cycleBilling { get; set; } = string.Empty;
        public string reasonInfo { get; set; } = string.Empty;
        public string telecomOverdues { get; set; } = string.Empty;
        public string paymentBes { get; set; } = string.Empty;
        public string orderId { get; set; } = string.Empty;
        public string folioIni { get; set; } = string.Empty;
        public string folioEnd { get; set; } = string.Empty;
        public string originalAccount { get; set; } = string.Empty;
        public string status { get; set; } = string.Empty;
        public string accountingDoc { get; set; } = string.Empty;
    }

    public class paymentMethods
    {
        /// <summary>
        /// The class stores each amount without checking the sum against the concept totals.
        /// </summary>
        public float amountFp { get; set; } = 0;
        public string paymentType { get; set; } = string.Empty;
        public string institution { get; set; } = string.Empty;
        public string endorsementInstitution { get; set; } = string.Empty;
        public string cardNumber { get; set; } = string.Empty;
        public string validity { get; set; } = string.Empty;
        public string authorization { get; set; } = string.Empty;
        public string clientNameFp { get; set; } = string.Empty;
    }
}
