/*
 * Keeps a local SQLite log of money transactions, each holding the documents it moved and an
 * Accounting snapshot of what every container held afterward. Every register or update path builds
 * or loads a transaction and then calls CalculateAccounting, which finds the transaction created
 * just before it by CreatedAt and combines that one's Accounting with the new Documents. Because
 * each snapshot chains off the previous row's timestamp, CreatedAt must be set before accounting
 * is computed. Each call opens its own connection from one shared factory and disposes it before
 * returning.
 */
using OBMENEX.Enums;
using OBMENEX.LX_Manager.Controllers;
using OBMENEX.LX_Manager.Enums;
using OBMENEX.LX_Manager.Models;
using OBMENEX.Models;
using OBMENEX.Utils;
using ServiceStack.OrmLite;
using ServiceStack.OrmLite.Sqlite;
using System;
using System.Data;
using System.Linq;

namespace OBMENEX.LX_Manager
{
    public class Database
    {
        private readonly OrmLiteConnectionFactory _dbFactory;


        #region Constructors
        /// <summary>
        /// A null path falls back to local.db, resolved against the process's current directory.
        /// The table is created only if missing, so existing rows are kept and later queries never
        /// hit a missing table.
        /// </summary>
        public Database(string path = null)
        {
            _dbFactory = new OrmLiteConnectionFactory(path ?? "local.db", SqliteDialect.Provider);

            using (var db = _dbFactory.Open())
            {
                db.CreateTableIfNotExists<MoneyTransaction>();
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns an already open connection that the caller owns and must dispose.
        /// </summary>
        public IDbConnection GetConnection() => _dbFactory.Open();

        /// <summary>
        /// Current holdings are the Accounting of the newest transaction, and with no transactions
        /// an empty array comes back. Passing no container ids keeps every container; zero-count
        /// entries are dropped either way.
        /// </summary>
        public Document[] GetCurrentValues(params string[] containerIds)
        {
            var latestTransaction = GetPreviousTransaction();

            if (latestTransaction == null)
                return new Document[0];

            return latestTransaction.Accounting
                .Where(x => x.Count != 0 && (!containerIds.Any() || containerIds.Contains(x.ContainerId)))
                .ToArray();
        }

        /// <summary>
        /// Both ends of the range are inclusive and till defaults to now. A null or empty types or
        /// users list means no filter on it; otherwise a row matches when its type is listed and,
        /// for users, when at least one listed user appears in its Users array, e.g. users
        /// {"A","B"} matches a row whose Users is {"B"}.
        /// </summary>
        public MoneyTransaction[] GetTransactions(DateTime from, DateTime till = default, TransactionType[] types = null, string[] users = null)
        {
            if (till == default) till = DateTime.Now;
            if (types == null) types = new TransactionType[0];
            if (users == null) users = new string[0];

            using (var db = _dbFactory.Open())
            {
                var transactions = db.Select<MoneyTransaction>()
                    .Where(x => x.CreatedAt >= from && x.CreatedAt <= till &&
                        (!types.Any() || types.Contains(x.Type)) &&
                        (!users.Any() || users.Any(y => x.Users.Contains(y))));

                return transactions.Order();
            }
        }

        public MoneyTransaction GetTransaction(long id)
        {
            using (var db = _dbFactory.Open())
            {
                // Returns null when no row has this id.
                return db.SingleById<MoneyTransaction>(id);
            }
        }

        public MoneyTransaction RegisterMoneyTransaction(MoneyTransaction transaction)
        {
            // CreatedAt is defaulted first because CalculateAccounting finds the previous
            // transaction by comparing CreatedAt; left at the minimum date, no earlier row would
            // qualify and the snapshot would restart from this transaction's documents alone.
            if (transaction.CreatedAt == default)
                transaction.CreatedAt = DateTime.Now;

            using (var db = _dbFactory.Open())
            {
                // Documents are merged before accounting, so the snapshot is computed from the
                // same combined list that gets stored.
                transaction.Documents = transaction.Documents.Merge(false);

                CalculateAccounting(transaction, false);

                // Insert with identity selection returns the new auto-increment id, which is
                // written back so the caller receives the stored id.
                transaction.Id = db.Insert(transaction, true);

                return transaction;
            }
        }

        /// <summary>
        /// Fills defaults (empty details, no users, now) and delegates. The documents sequence is
        /// turned into an array, so later additions to the caller's sequence don't reach the stored
        /// transaction.
        /// </summary>
        public MoneyTransaction RegisterPayment(System.Collections.Generic.IEnumerable<Document> documents, System.Collections.Generic.IEnumerable<string> users = null, DateTime date = default, string details = null, TransactionType type = TransactionType.Payment)
        {
            if (details == null) details = string.Empty;
            if (users == null) users = new string[0];
            if (date == default) date = DateTime.Now;

            var transaction = new MoneyTransaction
            {
                CreatedAt = date,
                Details = details,
                Documents = documents.ToArray(),
                Type = type,
                Users = users.ToArray()
            };

            return RegisterMoneyTransaction(transaction);
        }

        /// <summary>
        /// Single-user overload; the user is wrapped in a one-element array.
        /// </summary>
        public MoneyTransaction RegisterPayment(System.Collections.Generic.IEnumerable<Document> documents, string user, DateTime date = default, string details = null, TransactionType type = TransactionType.Payment)
            => RegisterPayment(documents, new[] { user }, date, details, type);

        /// <summary>
        /// Same flow as RegisterPayment with the type fixed to SalaryWithdrawal.
        /// </summary>
        public MoneyTransaction RegisterSalaryWithdrawal(System.Collections.Generic.IEnumerable<Document> documents, System.Collections.Generic.IEnumerable<string> users = null, DateTime date = default, string details = null)
        {
            if (details == null) details = string.Empty;
            if (users == null) users = new string[0];
            if (date == default) date = DateTime.Now;

            var transaction = new MoneyTransaction
            {
                CreatedAt = date,
                Details = details,
                Documents = documents.ToArray(),
                Type = TransactionType.SalaryWithdrawal,
                Users = users.ToArray()
            };

            return RegisterMoneyTransaction(transaction);
        }

        public MoneyTransaction RegisterSalaryWithdrawal(System.Collections.Generic.IEnumerable<Document> documents, string user, DateTime date = default, string details = null)
            => RegisterSalaryWithdrawal(documents, new[] { user }, date, details);

        /// <summary>
        /// Same flow as RegisterPayment with the type fixed to Supplyment.
        /// </summary>
        public MoneyTransaction RegisterSupplyment(System.Collections.Generic.IEnumerable<Document> documents, System.Collections.Generic.IEnumerable<string> users = null, DateTime date = default, string details = null)
        {
            if (details == null) details = string.Empty;
            if (users == null) users = new string[0];
            if (date == default) date = DateTime.Now;
            var transaction = new MoneyTransaction
            {
                CreatedAt = date,
                Details = details,
                Documents = documents.ToArray(),
                Type = TransactionType.Supplyment,
                Users = users.ToArray()
            };

            return RegisterMoneyTransaction(transaction);
        }

        public MoneyTransaction RegisterSupplyment(System.Collections.Generic.IEnumerable<Document> documents, string user, DateTime date = default, string details = null)
            => RegisterSupplyment(documents, new[] { user }, date, details);

        /// <summary>
        /// Builds a withdrawal from the current holdings rather than from caller-supplied
        /// documents. Only the four withdrawal types are accepted; any other type throws before
        /// anything is read or written.
        /// </summary>
        public MoneyTransaction RegisterWithdrawal(TransactionType type, System.Collections.Generic.IEnumerable<string> users = null, DateTime date = default, string details = null, params string[] containerIds)
        {
            bool isWithdrawal = type == TransactionType.Withdrawal || type == TransactionType.FullWithdrawal || type == TransactionType.SalaryWithdrawal || type == TransactionType.IncompleteSalaryWithdrawal;
            if (!isWithdrawal) throw new ObmenexException("Se intentó registrar un retiro con un tipo de transacción inválido");

            if (details == null) details = string.Empty;
            if (date == default) date = DateTime.Now;
            if (users == null) users = new string[0];

            // No container ids means every container in the latest Accounting is withdrawn; the
            // type argument is not checked against this choice.
            bool isFullWithdrawal = !containerIds.Any();

            var transactions = GetPreviousTransaction();

            // Entries are cloned so that flagging them below leaves the previous transaction's
            // loaded Accounting as it was. With no prior transaction the withdrawal gets no
            // documents.
            var accounting = (transactions?.Accounting ?? Enumerable.Empty<Document>())
                .Where(x => isFullWithdrawal || containerIds.Contains(x.ContainerId))
                .Select(x => x.Clone() as Document)
                .ToArray();

            foreach (var item in accounting)
            {
                // Inserted false marks each entry as outgoing, so MoneyTransaction counts it in
                // ReturnedTotal instead of DepositedTotal.
                item.Inserted = false;
            }

            var transaction = new MoneyTransaction
            {
                CreatedAt = date,
                Details = details,
                Documents = accounting,
                Type = type,
                Users = users.ToArray()
            };

            // CreatedAt is already set above, so the previous-transaction lookup inside works as
            // it does in RegisterMoneyTransaction.
            CalculateAccounting(transaction, false);

            using (var db = _dbFactory.Open())
            {
                transaction.Id = db.Insert(transaction.Order(), true);
            }

            return transaction;
        }

        /// <summary>
        /// Writes only the Details column for the matching id and returns the number of rows
        /// changed, 0 when the id doesn't exist; Documents and Accounting stay as stored.
        /// </summary>
        public int UpdateMoneyTransactionDetails(MoneyTransaction transaction)
        {
            using (var db = _dbFactory.Open())
            {
                return db.UpdateOnly(transaction,
                    onlyFields: t => t.Details,
                    where: t => t.Id == transaction.Id);
            }
        }

        /// <summary>
        /// Adds documents to an existing withdrawal, recomputes its Accounting against the
        /// transaction created before it, then writes back only Documents and Accounting.
        /// Transactions created after this one keep the Accounting they already stored.
        /// </summary>
        public int UpdateWithdrawal(long id, System.Collections.Generic.IEnumerable<Document> documents)
        {
            var withdrawal = GetTransaction(id);

            bool isWithdrawal = withdrawal.Type == TransactionType.Withdrawal || withdrawal.Type == TransactionType.FullWithdrawal || withdrawal.Type == TransactionType.SalaryWithdrawal || withdrawal.Type == TransactionType.IncompleteSalaryWithdrawal;
            if (!isWithdrawal) throw new ObmenexException("Se indicó un ID de una transacción que no corresponde a un retiro al intentar actualizar los documentos de un retiro existente.");

            withdrawal.Documents = withdrawal.Documents.Merge(documents, false);

            CalculateAccounting(withdrawal, false);

            int rows;

            using (var db = _dbFactory.Open())
            {
                rows = db.UpdateOnly(withdrawal,
                    onlyFields: t => new
                    {
                        t.Documents,
                        t.Accounting,
                    },

                    where: t => t.Id == withdrawal.Id);
            }

            return rows;
        }

        /// <summary>
        /// Adds containers to an existing withdrawal: it takes the matching entries from that
        /// withdrawal's own Accounting, flags them outgoing and hands them to the other overload,
        /// which reloads the row and merges them into its Documents. No container ids yields no
        /// documents.
        /// </summary>
        public int UpdateWithdrawal(long id, params string[] containerIds)
        {
            var withdrawal = GetTransaction(id);

            // The query is lazy over the loaded Accounting array; the loop below and the later
            // merge both enumerate the same objects, so the flag set here is what the merge sees.
            var documents = withdrawal.Accounting.Where(x => containerIds.Contains(x.ContainerId));
            foreach (var item in documents)
            {
                item.Inserted = false;
            }

            var rows = UpdateWithdrawal(id, documents);

            return rows;
        }

        /// <summary>
        /// The update flag chooses the baseline: true uses the stored copy of this same
        /// transaction, false the transaction created just before it. Every caller in this class
        /// passes false.
        /// </summary>
        private void CalculateAccounting(MoneyTransaction transaction, bool update = false)
        {
            MoneyTransaction previousTransaction;

            if (update)
            {
                previousTransaction = GetTransaction(transaction.Id);
            }
            else
            {
                previousTransaction = GetPreviousTransaction(transaction);
            }

            // For the first transaction ever, the snapshot is just this transaction's own merged
            // documents, with no filtering of zero counts in this branch.
            if (previousTransaction == null)
            {
                transaction.Accounting = transaction.Documents.Merge(true);
            }
            else
            {
                // Otherwise the previous snapshot is combined with this transaction's documents
                // and containers ending at zero are dropped, so the snapshot lists only what is
                // still held.
                transaction.Accounting = previousTransaction.Accounting.Merge(transaction.Documents, true)
                    .Where(x => x.Count != 0)
                    .ToArray();
            }
        }

        /// <summary>
        /// With no transaction, returns the newest row; otherwise the newest row whose CreatedAt is
        /// strictly earlier, so a row with the same timestamp never counts as its predecessor. skip
        /// walks further back, e.g. skip 1 gives the second newest. Returns null when nothing
        /// qualifies.
        /// </summary>
        public MoneyTransaction GetPreviousTransaction(MoneyTransaction transaction = null, int skip = 0)
        {
            using (var db = _dbFactory.Open())
            {
                var latestTransaction = db.Select<MoneyTransaction>()
                    .Where(x => transaction == null || x.CreatedAt < transaction.CreatedAt)
                    .OrderByDescending(x => x.CreatedAt)
                    .Skip(skip)
                    .Take(1)
                    .FirstOrDefault();

                return latestTransaction;
            }
        }

        /// <summary>
        /// Recomputes Accounting from the transaction created before this one and writes Documents
        /// and Accounting for its id, returning rows changed. The caller's Documents are stored as
        /// given, without the merge RegisterMoneyTransaction applies.
        /// </summary>
        public int UpdateMoneyTransactionDocuments(MoneyTransaction transaction)
        {
            CalculateAccounting(transaction, false);

            var rows = 0;

            using (var db = _dbFactory.Open())
            {
                rows = db.UpdateOnly(transaction,
                    onlyFields: t => new
                    {
                        t.Documents,
                        t.Accounting,
                    },

                    where: t => t.Id == transaction.Id);
            }

            return rows;
        }
        #endregion
    }
}
