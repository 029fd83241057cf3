/*
 * Lists the result codes a service call can report, each with the snake_case string used on the
 * wire. Besides the generic ok, warning and error, most members name one specific rejection, such
 * as bad credentials, token, socket, uid or request id.
 */
using System.Runtime.Serialization;

namespace OBMENEX.LX_Manager.Enums
{
    public enum StatusCode
    {
        [EnumMember(Value = "ok")]
        Ok,
        [EnumMember(Value = "warning")]
        Warning,
        [EnumMember(Value = "error")]
        Error,
        /// <summary>
        /// Everything from here on identifies a specific reason a request was refused.
        /// </summary>
        [EnumMember(Value = "invalid_credentials")]
        InvalidCredentials,
        [EnumMember(Value = "invalid_request")]
        InvalidRequest,
        [EnumMember(Value = "solution_offline")]
        SolutionOffline,
        [EnumMember(Value = "invalid_socket")]
        InvalidSocket,
        [EnumMember(Value = "invalid_uid")]
        InvalidUid,
        [EnumMember(Value = "transaction_not_found")]
        TransactionNotFound,
        [EnumMember(Value = "already_logged_in")]
        AlreadyLoggedIn,
        [EnumMember(Value = "invalid_token")]
        InvalidToken,
        [EnumMember(Value = "invalid_solution")]
        InvalidSolution,
        [EnumMember(Value = "invalid_request_id")]
        InvalidRequestId
    }
}
