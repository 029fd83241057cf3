using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using OBMENEX.Enums;
using OBMENEX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace OBMENEX.Utils
{
    public static class Extensions
    {
        private static readonly JsonSerializerSettings StringEnums = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new StringEnumConverter(new SnakeCaseNamingStrategy()) }
        };

        private static readonly JsonSerializerSettings Plain = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

        public static string Serialize(this object value, Serializer serializer = Serializer.Json)
        {
            switch (serializer)
            {
                case Serializer.Xml:
                    try
                    {
                        using (var writer = new StringWriter())
                        {
                            new XmlSerializer(value.GetType()).Serialize(writer, value);
                            return writer.ToString();
                        }
                    }
                    catch (Exception)
                    {
                        return value == null ? null : JsonConvert.SerializeObject(value, Formatting.Indented, Plain);
                    }
                case Serializer.Newtonsoft:
                    return JsonConvert.SerializeObject(value, StringEnums);
                case Serializer.Json_WithoutFormatting:
                    return JsonConvert.SerializeObject(value, Formatting.None, Plain);
                default:
                    return JsonConvert.SerializeObject(value, Formatting.Indented, Plain);
            }
        }

        public static T Deserialize<T>(this string value) => JsonConvert.DeserializeObject<T>(value, StringEnums);

        public static string GetString(this byte[] bytes) => Encoding.UTF8.GetString(bytes);

        /// <summary>
        /// Joins equal documents. With <paramref name="accounting"/> it keeps a running inventory per container:
        /// inserted documents add, withdrawn ones subtract.
        /// </summary>
        public static Document[] Merge(this IEnumerable<Document> documents, IEnumerable<Document> others, bool accounting)
        {
            return documents.Concat(others ?? Enumerable.Empty<Document>())
                .GroupBy(x => new { x.ContainerId, x.Type, x.Value, x.Currency, Inserted = accounting || x.Inserted })
                .Select(g =>
                {
                    var document = (Document)g.First().Clone();
                    document.Count = g.Sum(x => accounting && !x.Inserted ? -x.Count : x.Count);
                    document.Inserted = g.Key.Inserted;
                    return document;
                })
                .ToArray();
        }

        public static Document[] Merge(this IEnumerable<Document> documents, bool accounting) => documents.Merge(null, accounting);

        public static Document[] Merge(this IEnumerable<IEnumerable<Document>> documents, bool accounting) => documents.SelectMany(x => x).Merge(accounting);

        public static Document[] Order(this IEnumerable<Document> documents) => documents
            .OrderBy(x => x.ContainerId)
            .ThenBy(x => x.Type)
            .ThenBy(x => x.Value)
            .ToArray();
    }
}
