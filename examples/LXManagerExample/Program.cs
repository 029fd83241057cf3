using OBMENEX.Enums;
using OBMENEX.LX_Manager;
using OBMENEX.Models;
using System;
using System.Configuration;

// Registers a payment in the local ledger (example.db) and posts it to the LinkXenter back office named in App.config.
var settings = ConfigurationManager.AppSettings;
var database = new Database("example.db");
var payment = database.RegisterPayment(new[]
{
    new Document { Type = DocumentType.Bill, Value = 100, Count = 2, Currency = Currency.MXN, Inserted = true, ContainerId = "bills" },
    new Document { Type = DocumentType.Coin, Value = 10, Count = 3, Currency = Currency.MXN, Inserted = true, ContainerId = "coins" },
}, "cashier");
Console.WriteLine($"Payment {payment.Id}: deposited {payment.DepositedTotal}, kiosk holds {payment.AccountingTotal}");

var linkXenter = new LinkXenter(settings["LinkXenterHost"], settings["LinkXenterUsername"], settings["LinkXenterPassword"], long.Parse(settings["KioskId"]), null);
Console.WriteLine($"Login: {linkXenter.Login().Code}");
Console.WriteLine($"Transaction posted: {linkXenter.PostTransactionDetail(payment).Code}");
