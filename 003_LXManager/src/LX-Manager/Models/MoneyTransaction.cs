/*
 * One stored money movement: the documents deposited or returned, the holdings that result from
 * them in Accounting, and totals computed from both that are kept out of the table.
 */
using OBMENEX.Enums;
using OBMENEX.Models;
using ServiceStack.DataAnnotations;
using System;
using System.Linq;

namespace OBMENEX.LX_Manager.Models
{
    public class MoneyTransaction
    {
        private Document[] _documents;
        private Document[] _accounting;

        #region Properties
        [AutoIncrement]
        public long Id { get; set; }
        public Enums.TransactionType Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Details { get; set; }
        /// <summary>
        /// Null is replaced by an empty array on read, so reads always yield an array.
        /// </summary>
        public Document[] Documents { get => _documents ?? (_documents = new Document[0]); set => _documents = value; }
        public Document[] Accounting { get => _accounting ?? (_accounting = new Document[0]); set => _accounting = value; }
        public string[] Users { get; set; } = Array.Empty<string>();
        #endregion

        #region Calculated properties
        /// <summary>
        /// Not stored; it holds only what the caller sets on this instance.
        /// </summary>
        [Ignore]
        public decimal Debt { get; set; }

        [Ignore]
        public decimal AmountToPay { get; set; }


        [Ignore]
        public decimal DepositedTotal => Documents == null ? 0 : Documents.Where(x => x.Inserted).Sum(x => x.Value * x.Count);

        [Ignore]
        public decimal ReturnedTotal => Documents == null ? 0 : Documents.Where(x => !x.Inserted).Sum(x => x.Value * x.Count);

        /// <summary>
        /// Example: deposited 100, AmountToPay 70 and returned 20 give 10 still to return.
        /// </summary>
        [Ignore]
        public decimal PendingReturn => Documents == null ? 0 : DepositedTotal - AmountToPay - ReturnedTotal;

        [Ignore]
        public decimal AccountingTotal => Accounting == null ? 0 : Accounting.Sum(x => x.Value * x.Count);
        #endregion
    }
}
