/*
 * Response shape holding balance and installment figures as strings, plus a nested Cliente with
 * two name parts. No property has an initializer, so missing values read as null.
 */
namespace TalviVo.Models.Response.Paguitos
{
    public class GetSaldoPaguitosResponseDTO
    {
        public string cur { get; set; }
        public string overdue_amount { get; set; }
        public string brokerId { get; set; }
        public string code { get; set; }
        public string installment_amount { get; set; }
        public string installment_overdue_amount { get; set; }
        public string saldoEstimado { get; set; }
        public string overdue_quantity { get; set; }
        public string pagable { get; set; }
        public string to_be_paid { get; set; }
        public string message { get; set; }
        public string transactionId { get; set; }
        public string to_be_paid_amount { get; set; }
        /// <summary>
        /// Null when the input has no cliente, so check it before reading apellidos or nombre.
        /// </summary>
        public Cliente cliente { get; set; }
        public string min { get; set; }
        public string paid_quantity { get; set; }
        public string paid_amount { get; set; }
        public string saldoActual { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Holds only two name strings; neither has a default, so either can be null.
    /// </summary>
    public class Cliente
    {
        public string apellidos { get; set; }
        public string nombre { get; set; }
    }
}
