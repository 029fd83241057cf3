/*
 * Describes the JSON body posted to the transaction endpoint. The properties are internal, yet the
 * JsonProperty attributes make Newtonsoft include them under the camelCase names given. Type is
 * written as its EnumMember string.
 */
using System;
using Newtonsoft.Json;
using OBMENEX.LX_Manager.Enums;
using OBMENEX.Models;

namespace OBMENEX.LX_Manager.Models.Schemas
{
    /// <summary>
    /// Amounts use decimal, so currency values are not subject to binary floating-point rounding.
    /// </summary>
    internal class PostTransactionRequest
    {
        [JsonProperty(PropertyName = "localId")]
        internal Int64           Id             { get; set; }
        [JsonProperty(PropertyName = "date")]
        internal String          Date           { get; set; }
        [JsonProperty(PropertyName = "type")]
        internal TransactionType Type           { get; set; }

        [JsonProperty(PropertyName = "users")]
        internal String[]   Users            { get; set; }
        [JsonProperty(PropertyName = "documents")]
        internal Document[] Documents        { get; set; }
        [JsonProperty(PropertyName = "accounting")]       
        internal Document[] Accounting       { get; set; }

        [JsonProperty(PropertyName = "debt")]
        internal Decimal Debt           { get; set; }
        [JsonProperty(PropertyName = "amountToPay")]
        internal Decimal AmountToPay    { get; set; }

        [JsonProperty(PropertyName = "deposited")]
        internal Decimal Deposited      { get; set; }
        [JsonProperty(PropertyName = "returned")]
        internal Decimal Returned       { get; set; }
        [JsonProperty(PropertyName = "pendingReturn")]
        internal Decimal PendingReturn  { get; set; }
        
        [JsonProperty(PropertyName = "currentValues")]
        internal Decimal CurrentValues  { get; set; }

        [JsonProperty(PropertyName = "details")]
        internal String  Details        { get; set; }

        /// <summary>
        /// The public parameterless constructor lets serializers create an empty instance and fill
        /// it property by property.
        /// </summary>
        public PostTransactionRequest()
        {}
    }
}
