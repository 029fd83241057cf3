/*
 * Names the device events a kiosk can report. The members fall into generic severities (info,
 * alert, error) and specific hardware or vault conditions, each paired through EnumMember with the
 * snake_case string that an EnumMember-aware serializer writes and reads.
 */
using System.Runtime.Serialization;

namespace OBMENEX.LX_Manager.Enums
{
    /// <summary>
    /// The wire strings are matched exactly as written, so renaming a member is harmless but
    /// editing a Value changes the protocol. Reordering members changes their underlying integers,
    /// which matters wherever the enum is stored or sent as a number.
    /// </summary>
    public enum DeviceEvent
    {
        [EnumMember(Value = "info")]
        Info,
        [EnumMember(Value = "alert")]
        Alert,
        [EnumMember(Value = "error")]
        Error,
        /// <summary>
        /// Each device condition below has its own member, so no severity value is needed to
        /// identify it.
        /// </summary>
        [EnumMember(Value = "bill_acceptor_connected")]
        BillAcceptorConnected,
        [EnumMember(Value = "bill_acceptor_connection_error")]
        BillAcceptorConnectionError,
        [EnumMember(Value = "bill_cash_box_attached")]
        BillCashBoxAttached,
        [EnumMember(Value = "bill_cashbox_full")]
        BillCashboxFull,
        [EnumMember(Value = "bill_cash_box_removed")]
        BillCashBoxRemoved,
        [EnumMember(Value = "bill_jammed")]
        BillJammed,
        [EnumMember(Value = "bill_dispenser_connected")]
        BillDispenserConnected,
        [EnumMember(Value = "bill_dispenser_connection_error")]
        BillDispenserConnectionError,
        [EnumMember(Value = "coin_acceptor_connected")]
        CoinAcceptorConnected,
        [EnumMember(Value = "coin_acceptor_connection_error")]
        CoinAcceptorConnectionError,
        [EnumMember(Value = "low_bill_level_reached")]
        LowBillLevelReached,
        [EnumMember(Value = "low_coin_level_reached")]
        LowCoinLevelReached,
        [EnumMember(Value = "printer_low_on_paper")]
        PrinterLowOnPaper,
        [EnumMember(Value = "vault_closed")]
        VaultClosed,
        [EnumMember(Value = "vault_opened")]
        VaultOpened
    };
}
