using OBMENEX;
using OBMENEX.Enums;
using OBMENEX.LX_Manager;
using OBMENEX.LX_Manager.Enums;
using OBMENEX.Models;
using OBMENEX.Utils;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Kiosk.Tests.LXManager
{
    public class DatabaseTests : IDisposable
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 4, 10, 0, 0);
        private readonly string _path = Path.GetTempFileName();
        private readonly Database _database;

        public DatabaseTests() => _database = new Database(_path);

        public void Dispose() => File.Delete(_path);

        internal static Document Doc(string container, decimal value, int count, bool inserted = true) =>
            new Document { ContainerId = container, Value = value, Count = count, Inserted = inserted, Currency = Currency.MXN };

        private static string Inventory(Document[] accounting) =>
            string.Join(" ", accounting.Order().Select(x => $"{x.ContainerId}:{x.Value}x{x.Count}"));

        // Pays 2x100 and 1x50 into "bills", 3x5 into "coins".
        private long Pay(int hour = 0) =>
            _database.RegisterPayment(new[] { Doc("bills", 100, 1), Doc("bills", 100, 1), Doc("bills", 50, 1), Doc("coins", 5, 3) }, "ana", Day.AddHours(hour)).Id;

        [Fact]
        public void RegisterPaymentAndGetTransactionKeepItWhole()
        {
            var id = Pay();

            var stored = _database.GetTransaction(id);
            Assert.Equal(TransactionType.Payment, stored.Type);
            Assert.Equal(Day, stored.CreatedAt);
            Assert.Equal(new[] { "ana" }, stored.Users);
            Assert.Equal("bills:50x1 bills:100x2 coins:5x3", Inventory(stored.Documents));
            Assert.Equal("bills:50x1 bills:100x2 coins:5x3", Inventory(stored.Accounting));
            Assert.Equal(265m, stored.AccountingTotal);
        }

        [Fact]
        public void RegisterSupplymentAddsToTheInventory()
        {
            Pay();
            var supply = _database.RegisterSupplyment(new[] { Doc("coins", 5, 10), Doc("coins", 10, 4) }, "ana", Day.AddHours(1));

            Assert.Equal(TransactionType.Supplyment, _database.GetTransaction(supply.Id).Type);
            Assert.Equal("bills:50x1 bills:100x2 coins:5x13 coins:10x4", Inventory(_database.GetTransaction(supply.Id).Accounting));
        }

        [Fact]
        public void RegisterSalaryWithdrawalSubtractsFromTheInventory()
        {
            Pay();
            var salary = _database.RegisterSalaryWithdrawal(new[] { Doc("bills", 100, 2, false) }, "ana", Day.AddHours(1));

            Assert.Equal("bills:50x1 coins:5x3", Inventory(_database.GetTransaction(salary.Id).Accounting));
        }

        [Fact]
        public void RegisterFullWithdrawalEmptiesEveryContainer()
        {
            Assert.Empty(_database.RegisterWithdrawal(TransactionType.FullWithdrawal, null, Day.AddHours(-1)).Documents);
            Pay();
            var withdrawal = _database.RegisterWithdrawal(TransactionType.FullWithdrawal, new[] { "ana" }, Day.AddHours(1));

            var stored = _database.GetTransaction(withdrawal.Id);
            Assert.Equal("bills:50x1 bills:100x2 coins:5x3", Inventory(stored.Documents));
            Assert.All(stored.Documents, x => Assert.False(x.Inserted));
            Assert.Empty(stored.Accounting);
        }

        [Fact]
        public void RegisterWithdrawalOfSomeContainersEmptiesOnlyThose()
        {
            Pay();
            var withdrawal = _database.RegisterWithdrawal(TransactionType.Withdrawal, null, Day.AddHours(1), null, "coins");

            Assert.Equal("coins:5x3", Inventory(_database.GetTransaction(withdrawal.Id).Documents));
            Assert.Equal("bills:50x1 bills:100x2", Inventory(_database.GetCurrentValues()));
        }

        [Fact]
        public void RegisterWithdrawalRefusesATypeThatIsNotAWithdrawal()
        {
            Pay();

            Assert.Throws<ObmenexException>(() => _database.RegisterWithdrawal(TransactionType.Payment, null, Day.AddHours(1)));
            Assert.Single(_database.GetTransactions(Day.AddDays(-1)));
        }

        [Fact]
        public void UpdateWithdrawalWithDocumentsAddsThemToTheWithdrawal()
        {
            Pay();
            var withdrawal = _database.RegisterWithdrawal(TransactionType.Withdrawal, null, Day.AddHours(1), null, "coins");

            Assert.Equal(1, _database.UpdateWithdrawal(withdrawal.Id, new[] { Doc("bills", 100, 1, false) }));
            Assert.Equal("bills:100x1 coins:5x3", Inventory(_database.GetTransaction(withdrawal.Id).Documents));
            Assert.Equal("bills:50x1 bills:100x1", Inventory(_database.GetTransaction(withdrawal.Id).Accounting));
        }

        [Fact]
        public void UpdateWithdrawalWithContainersEmptiesThemToo()
        {
            Pay();
            var withdrawal = _database.RegisterWithdrawal(TransactionType.Withdrawal, null, Day.AddHours(1), null, "coins");

            Assert.Equal(1, _database.UpdateWithdrawal(withdrawal.Id, "bills"));
            Assert.Empty(_database.GetTransaction(withdrawal.Id).Accounting);
        }

        [Fact]
        public void UpdateMoneyTransactionDetailsChangesOnlyTheDetails()
        {
            var transaction = _database.GetTransaction(Pay());
            transaction.Details = "ticket 42";
            transaction.Documents = new Document[0];

            Assert.Equal(1, _database.UpdateMoneyTransactionDetails(transaction));
            var stored = _database.GetTransaction(transaction.Id);
            Assert.Equal("ticket 42", stored.Details);
            Assert.Equal(3, stored.Documents.Length);
        }

        [Fact]
        public void UpdateMoneyTransactionDocumentsRecalculatesTheInventory()
        {
            Pay();
            var transaction = _database.GetTransaction(Pay(1));
            transaction.Documents = new[] { Doc("coins", 10, 2) };

            Assert.Equal(1, _database.UpdateMoneyTransactionDocuments(transaction));
            Assert.Equal("bills:50x1 bills:100x2 coins:5x3 coins:10x2", Inventory(_database.GetTransaction(transaction.Id).Accounting));
        }

        [Fact]
        public void GetCurrentValuesReadsTheLatestInventory()
        {
            Assert.Empty(_database.GetCurrentValues());
            Pay();
            _database.RegisterSalaryWithdrawal(new[] { Doc("bills", 50, 1, false) }, "ana", Day.AddHours(1));

            Assert.Equal("bills:100x2 coins:5x3", Inventory(_database.GetCurrentValues()));
            Assert.Equal("coins:5x3", Inventory(_database.GetCurrentValues("coins")));
        }

        [Fact]
        public void GetTransactionsFiltersByDatesTypesAndUsers()
        {
            Pay();
            _database.RegisterSupplyment(new[] { Doc("coins", 5, 1) }, "luis", Day.AddHours(1));
            _database.RegisterPayment(new[] { Doc("coins", 5, 1) }, new[] { "ana", "luis" }, Day.AddHours(2));

            Assert.Equal(3, _database.GetTransactions(Day).Length);
            Assert.Equal(2, _database.GetTransactions(Day.AddMinutes(1)).Length);
            Assert.Equal(2, _database.GetTransactions(Day, Day.AddHours(1)).Length);
            Assert.Equal(2, _database.GetTransactions(Day, types: new[] { TransactionType.Payment }).Length);
            Assert.Equal(2, _database.GetTransactions(Day, users: new[] { "luis" }).Length);
        }

        [Fact]
        public void GetPreviousTransactionGoesBackInTime()
        {
            var first = Pay();
            var second = Pay(2);
            var middle = _database.RegisterSupplyment(new[] { Doc("coins", 5, 1) }, "ana", Day.AddHours(1));

            Assert.Equal(second, _database.GetPreviousTransaction().Id);
            Assert.Equal(middle.Id, _database.GetPreviousTransaction(skip: 1).Id);
            Assert.Equal(first, _database.GetPreviousTransaction(middle).Id);
        }
    }
}
