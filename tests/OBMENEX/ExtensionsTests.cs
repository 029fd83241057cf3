using OBMENEX.Embedded.Logger;
using OBMENEX.Enums;
using OBMENEX.Models;
using OBMENEX.Utils;
using System;
using System.IO;
using Xunit;

namespace Kiosk.Tests.OBMENEX
{
    public class ExtensionsTests
    {
        private static Document Doc(string container, decimal value, int count, bool inserted = true) =>
            new Document { ContainerId = container, Type = DocumentType.Bill, Value = value, Count = count, Inserted = inserted };

        [Fact]
        public void MergeAddsCountsOfEqualDocuments()
        {
            var merged = new[] { new[] { Doc("A", 100, 1) }, new[] { Doc("A", 100, 2), Doc("B", 50, 1) } }.Merge(false);
            Assert.Equal(2, merged.Length);
            Assert.Equal(3, merged[0].Count);
        }

        [Fact]
        public void MergeForAccountingSubtractsWithdrawnDocuments()
        {
            var stock = new[] { Doc("A", 100, 5), Doc("B", 50, 2) };
            var merged = stock.Merge(new[] { Doc("A", 100, 2, false), Doc("C", 10, 1) }, true).Order();
            Assert.Equal(new[] { 3, 2, 1 }, Array.ConvertAll(merged, x => x.Count));
            Assert.All(merged, x => Assert.True(x.Inserted));
        }

        [Fact]
        public void NewtonsoftWritesEnumsAsSnakeCaseStrings()
        {
            Assert.Equal("\"unhandled_exception\"", ErrorType.UnhandledException.Serialize(Serializer.Newtonsoft));
            Assert.Equal(ErrorType.UnhandledException, "\"unhandled_exception\"".Deserialize<ErrorType>());
        }

        [Fact]
        public void XmlFallsBackInsteadOfThrowing()
        {
            Assert.Contains("<Value>5</Value>", Doc("A", 5, 1).Serialize(Serializer.Xml));
            Assert.Contains("boom", new Response { Exception = new Exception("boom") }.Serialize(Serializer.Xml));
        }

        [Fact]
        public void LoggerWritesUnderLogs()
        {
            var name = Guid.NewGuid().ToString();
            new Logger(name, "HEADER", '#', 10).Message("hello", "TITLE");
            var text = File.ReadAllText(Path.Combine("Logs", name, $"{DateTime.Now:yyyy-MM-dd}.log"));
            Assert.Contains("##########", text);
            Assert.Contains("TITLE", text);
            Assert.Contains("hello", text);
        }
    }
}
