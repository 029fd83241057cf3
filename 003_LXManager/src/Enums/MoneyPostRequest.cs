/*
 * Classifies money transactions for the kiosk transaction endpoint. The type-level
 * StringEnumConverter makes Newtonsoft write each member as its EnumMember string instead of its
 * integer.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace OBMENEX.LX_Manager.Enums
{
    /// <summary>
    /// Because this converter is attached to the type, every Newtonsoft serialization of the enum
    /// uses the string form, even without extra serializer settings.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransactionType
    {
        /// <summary>
        /// Undefined is the first member, so it has value 0 and is default(TransactionType). A
        /// request whose Type is never set is therefore sent as "undefined".
        /// </summary>
        [EnumMember(Value = "undefined")]
        Undefined,
        [EnumMember(Value = "payment")]
        Payment,
        [EnumMember(Value = "payment_with_pending_change")]
        PaymentWithPendingChange,
        [EnumMember(Value = "cancelled_payment")]
        CancelledPayment,
        /// <summary>
        /// The member name and the wire string do not match word for word here: this member is sent
        /// as "cancelled_payment_pending_change". Only the Value string reaches the server.
        /// </summary>
        [EnumMember(Value = "cancelled_payment_pending_change")]
        CancelledPaymentWithPendingChange,
        [EnumMember(Value = "incomplete_payment")]
        IncompletePayment,
        [EnumMember(Value = "failed_payment")]
        FailedPayment,
        [EnumMember(Value = "failed_payment_with_pending_return")]
        FailedPaymentWithPendingReturn,
        [EnumMember(Value = "payment_cancelled_for_inactivity")]
        PaymentCancelledForInactivity,
        [EnumMember(Value = "supplyment")]
        Supplyment,
        [EnumMember(Value = "withdrawal")]
        Withdrawal,
        [EnumMember(Value = "full_withdrawal")]
        FullWithdrawal,
        [EnumMember(Value = "deposit")]
        Deposit,
        [EnumMember(Value = "sale_order_payment")]
        SaleOrderPayment,
        [EnumMember(Value = "cancelled_sale_order_payment")]
        CancelledSaleOrderPayment,
        [EnumMember(Value = "incomplete_sale_order_payment")]
        IncompleteSaleOrderPayment,
        [EnumMember(Value = "sale_order_payment_cancelled_for_inactivity")]
        SaleOrderPaymentCancelledForInactivity,
        [EnumMember(Value = "salary_withdrawal")]
        SalaryWithdrawal,
        [EnumMember(Value = "incomplete_salary_withdrawal")]
        IncompleteSalaryWithdrawal,
        /// <summary>
        /// The members from here on cover sale orders, salary withdrawals, service openings and
        /// card payments, alongside the cash payment kinds above.
        /// </summary>
        [EnumMember(Value = "service_opening")]
        ServiceOpening,
        [EnumMember(Value = "failed_card_payment")]
        FailedCardPayment,
        [EnumMember(Value = "failed_cash_card_payment")]
        FailedCashCardPayment,
        [EnumMember(Value = "cancelled_card_payment")]
        CancelledCardPayment,
        [EnumMember(Value = "cancelled_cash_card_payment")]
        CancelledCashCardPayment,
        [EnumMember(Value = "cash_card_payment")]
        CashCardPayment,
        [EnumMember(Value = "card_payment")]
        CardPayment
    }
}
