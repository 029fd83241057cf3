/*
 * Static extension helpers that share no state. They format dates and times in fixed patterns,
 * with the Now properties reading the local clock. They also turn a one-character string into an
 * enum by its character code, total documents by Count times Value, merge a document into a list
 * by Value and Type, and mask all but the tail of a string.
 */
using OBMENEX.Enums;
using OBMENEX.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalviVo.Controllers
{
    public static class Utils
    {
        public static string NowDateTimeString => DateTimeString(DateTime.Now);
        public static string NowDateString => DateString(DateTime.Now);
        public static string NowTimeString => TimeString(DateTime.Now);

        /// <summary>
        /// Uses the character's code as the enum value, so "A" yields the member numbered 65; null,
        /// empty or longer input throws ArgumentException.
        /// </summary>
        internal static T ToEnum<T>(this string @string)
        {
            if (string.IsNullOrEmpty(@string))
                throw new ArgumentException("Argument null or empty");
            if (@string.Length > 1)
                throw new ArgumentException("Argument length greater than one");
            return (T)Enum.ToObject(typeof(T), (UInt16)@string[0]);
        }
        public static string DateTimeString(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd HH:mm:ss");
        public static string DateString(this DateTime dateTime) => dateTime.ToString("yyyy-MM-dd");
        public static string TimeString(this DateTime dateTime) => dateTime.ToString("HH:mm:ss");

        public static decimal TotalValue(this IEnumerable<Document> documents) => documents.Sum(x => x.Count * x.Value);
        /// <summary>
        /// A null documentType matches every entry, so entries 3×20 and 2×5 sum to 70, the same as
        /// TotalValue.
        /// </summary>
        public static decimal Sum(this IEnumerable<Document> documents, DocumentType? documentType = null) => documents.Where(x => x.Type == documentType || documentType == null).Select(x => x.Count * x.Value).Sum();
        public static decimal TotalBillsValue(this IEnumerable<Document> documents) => documents.Sum(DocumentType.Bill);
        public static decimal TotalCoinsValue(this IEnumerable<Document> documents) => documents.Sum(DocumentType.Coin);
        /// <summary>
        /// Raises Count on the first entry with equal Value and Type, and adds the passed document
        /// itself only when none matches.
        /// </summary>
        public static void Stack(this List<Document> documents, Document document)
        {
            Document existing = documents.FirstOrDefault(d => d.Value == document.Value && d.Type == document.Type);
            if (existing == null)
                documents.Add(document);
            else
                existing.Count++;
        }

        /// <summary>
        /// With the default 4, "12345678" becomes "****5678"; a string of length 4 or less comes
        /// back unchanged because no characters are masked.
        /// </summary>
        public static string Private(this string @string, int length = 4, char character = '*')
        {
            int offset = Math.Min(length, @string.Length);
            return new string(character, @string.Length - offset) + @string.Substring(@string.Length - offset);
        }
    }
}
