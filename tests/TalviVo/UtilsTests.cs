using OBMENEX.Enums;
using OBMENEX.Models;
using OBMENEX.Utils;
using System;
using System.Collections.Generic;
using TalviVo.Controllers;
using TalviVo.Models.Request;
using TalviVo.Models.Response;
using Xunit;

namespace Kiosk.Tests.TalviVo
{
    public class UtilsTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 4, 15, 6, 7);

        private static List<Document> Docs() => new List<Document>
        {
            new Document { Type = DocumentType.Bill, Value = 100, Count = 2 },
            new Document { Type = DocumentType.Coin, Value = 5, Count = 3 },
        };

        [Fact]
        public void DateStrings()
        {
            Assert.Equal("2026-03-04 15:06:07", Day.DateTimeString());
            Assert.Equal("2026-03-04", Day.DateString());
            Assert.Equal("15:06:07", Day.TimeString());
            Assert.Equal(DateTime.Now.DateString(), Utils.NowDateString);
            Assert.StartsWith(Utils.NowDateString, Utils.NowDateTimeString);
            Assert.Equal(8, Utils.NowTimeString.Length);
        }

        [Fact]
        public void Totals()
        {
            Assert.Equal(215m, Docs().TotalValue());
            Assert.Equal(215m, Docs().Sum());
            Assert.Equal(200m, Docs().TotalBillsValue());
            Assert.Equal(15m, Docs().TotalCoinsValue());
        }

        [Fact]
        public void StackCountsEqualDocumentsAndAddsNewOnes()
        {
            var docs = Docs();
            docs.Stack(new Document { Type = DocumentType.Bill, Value = 100, Count = 1 });
            docs.Stack(new Document { Type = DocumentType.Coin, Value = 100, Count = 1 });
            Assert.Equal(3, docs[0].Count);
            Assert.Equal(3, docs.Count);
        }

        [Fact]
        public void PrivateMasksAllButTheLastCharacters()
        {
            Assert.Equal("******7890", "1234567890".Private());
            Assert.Equal("ab", "ab".Private());
        }

        [Fact]
        public void ToEnumReadsOneCharacterAndRefusesOthers()
        {
            Assert.Equal(DayOfWeek.Friday, "\u0005".ToEnum<DayOfWeek>());
            Assert.Throws<ArgumentException>(() => "".ToEnum<DayOfWeek>());
            Assert.Throws<ArgumentException>(() => "12".ToEnum<DayOfWeek>());
        }

        [Fact]
        public void DtosRoundTripThroughJson()
        {
            var json = new SetRegisterPaymentRequest { folioSicatel = 7, paymentConcepts = new List<paymentConcepts> { new paymentConcepts { conceptName = "x" } } }.Serialize();
            Assert.Contains("\"folioSicatel\": 7", json);
            var response = "{\"codigoRespuesta\":\"00\",\"numeroCaja\":3}".Deserialize<SetOpenKioskResponseDTO>();
            Assert.Equal(3, response.numeroCaja);
        }
    }
}
