/*
 * Extension methods that reorder a transaction's Accounting and Documents collections. The
 * single-transaction overload changes the object in place and returns it. The sequence overload
 * applies it to every element and collects the results into an array.
 */
using System.Linq;
using OBMENEX.LX_Manager.Models;
using OBMENEX.Utils;

namespace OBMENEX.LX_Manager.Controllers
{
    public static class Extensions
    {
        public static MoneyTransaction Order(this MoneyTransaction transaction)
        {
            // Both collections are replaced by the result of their own Order call. A null
            // transaction fails here when Accounting is read.
            transaction.Accounting = transaction.Accounting.Order();
            transaction.Documents  = transaction.Documents.Order();

            return transaction;
        }

        public static MoneyTransaction[] Order(this System.Collections.Generic.IEnumerable<MoneyTransaction> transactions)
        {
            // ToArray forces the lazy Select to run, so every source transaction is changed before
            // the array is returned.
            return transactions.Select(x => x.Order()).ToArray();
        }
    }
}
