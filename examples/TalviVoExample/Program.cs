using OBMENEX.Enums;
using OBMENEX.Models;
using OBMENEX.Utils;
using System;
using System.Collections.Generic;
using TalviVo.Controllers;
using TalviVo.Models.Request;

// Stacks the documents of a payment, totals them and prints the request that registers it.
var documents = new List<Document>();
documents.Stack(new Document { Type = DocumentType.Bill, Value = 100, Count = 1 });
documents.Stack(new Document { Type = DocumentType.Bill, Value = 100, Count = 1 });
documents.Stack(new Document { Type = DocumentType.Coin, Value = 10, Count = 1 });
Console.WriteLine($"Bills: {documents.TotalBillsValue()}, coins: {documents.TotalCoinsValue()}, total: {documents.TotalValue()}");
var request = new SetRegisterPaymentRequest
{
    actDate = Utils.NowDateTimeString,
    paymentConcepts = new List<paymentConcepts> { new paymentConcepts { account = "5512345678".Private(), totalWithTax = (float)documents.TotalValue(), quantity = 1 } }
};
Console.WriteLine(request.Serialize());
