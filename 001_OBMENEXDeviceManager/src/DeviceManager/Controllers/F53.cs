/*
 * Controls a cassette note dispenser. Open, Close and Dispense each finish on a worker thread and
 * return a successful Response, and Dispense echoes the requested documents as its result. The
 * cassette configuration and the polymer flag are fixed at construction. Private helpers turn that
 * configuration into device terms: a capped per-cassette note count, a denomination code per
 * cassette, and a list of dispensed documents rebuilt from the per-cassette counters in a
 * Fujitsu_F53 response.
 */
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Enums;
using OBMENEX.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks; 

namespace OBMENEX.DeviceManager.Controllers
{
    internal class F53
    {
        #region Fields

        /// <summary>
        /// Cassette layout. Helpers find a cassette by Index when building a request and by Value
        /// when reading results back.
        /// </summary>
        private readonly DispenserUnit[] _cassettesConfiguration;
        private readonly bool _polymerEnabled;

        #endregion //Fields

        #region Ctor

        internal F53(
            DispenserUnit[] cassettesConfiguration,
            bool polymerEnabled)
        {
            _cassettesConfiguration = cassettesConfiguration;

            _polymerEnabled = polymerEnabled;
        }

        #endregion //Ctor

        #region Methods

        /// <summary>
        /// The port is only returned inside Params; no connection is opened.
        /// </summary>
        internal async Task<Response> Open(string port)
        {
            return await Task.Run(() =>
            {
                return new Response
                {
                    Action = DeviceAction.Open,
                    Successful = true,
                    Params = new[] { new { port } }
                };
            });
        }

        internal async Task<Response> Close()
        {
            return await Task.Run(() =>
            {
                return new Response
                {
                    Action = DeviceAction.Close,
                    Successful = true
                };
            });
        }

        /// <summary>
        /// Returns the requested documents unchanged, as if all were dispensed; the 20-note cap in
        /// the helpers is not applied here.
        /// </summary>
        internal async Task<Response<Document[]>> Dispense(IEnumerable<Document> docs)
        {
            return await Task.Run(() =>
            {
                return new Response<Document[]>
                {
                    Action = DeviceAction.Open,
                    Successful = true,
                    Result = docs.ToArray()
                };
            });
        }

        /// <summary>
        /// Always false, so no cassette is ever reported as low.
        /// </summary>
        internal bool IsLevelLow() //Уровень низкий.
        {
            return false;
        }

        #region Helpers

        /// <summary>
        /// Request count for the cassette at index: the count of the document with the same value,
        /// capped at 20 and cast to the device's Dispenser type. For example, 25 notes become 20; a
        /// missing cassette or document gives 0.
        /// </summary>
        private Fujitsu_F53.DispenserCasset.Dispenser GetDocsCountToDispense(
            byte index,
            IEnumerable<Document> docsToDispense)
        {
            var unit = _cassettesConfiguration.FirstOrDefault(x => x.Index == index);

            if (unit == null)
                return 0;

            var doc = docsToDispense.FirstOrDefault(x => x.Value == unit.Value);

            if (doc == null)
                return 0;

            return (Fujitsu_F53.DispenserCasset.Dispenser)(doc.Count > 20 ? 20 : doc.Count);
        }

        /// <summary>
        /// Each requested document needs a configured cassette of the same value, because that
        /// unit's Index is read without a check.
        /// </summary>
        private Document[] GetDispensedDocs(
            IEnumerable<Document> docsToDisp,
            Fujitsu_F53.Response res)
        {
            var docs = new List<Document>();
            DispenserUnit unit;
            byte unitIndex;
            byte dispensed;

            foreach (var docToDisp in docsToDisp)
            {
                unit = _cassettesConfiguration.FirstOrDefault(x => x.Value == docToDisp.Value);
                unitIndex = unit.Index;
                dispensed = 0;

                // Cassette indices 1 to 6 select the matching counter in the response; any other
                // index keeps dispensed at 0, and the final filter then drops that document.
                switch (unitIndex)
                {
                    case 1:
                        dispensed = res.Dispensed.Casset01Dispensed;
                        break;
                    case 2:
                        dispensed = res.Dispensed.Casset02Dispensed;
                        break;
                    case 3:
                        dispensed = res.Dispensed.Casset03Dispensed;
                        break;
                    case 4:
                        dispensed = res.Dispensed.Casset04Dispensed;
                        break;
                    case 5:
                        dispensed = res.Dispensed.Casset05Dispensed;
                        break;
                    case 6:
                        dispensed = res.Dispensed.Casset06Dispensed;
                        break;
                }

                var doc = new Document
                {
                    ContainerId = DeviceManager.GetContainerId(unit),
                    Count = dispensed,
                    Currency = unit.Currency,
                    Inserted = false,
                    Type = unit.DocType,
                    Value = unit.Value
                };

                docs.Add(doc);
            }

            // Only cassettes that paid out at least one note are returned. For example, requests
            // for value 20 and value 100, with only cassette 1 paying 4, return one document of
            // four 20-value notes.
            return docs.Where(x => x.Count > 0).ToArray();
        }

        /// <summary>
        /// Maps a cassette's currency and value to the device's denomination code. Each listed
        /// ruble value has its own code, all listed dollar values share one code, and the tenge
        /// values fall into two shared codes.
        /// </summary>
        private Fujitsu_F53.DenominationBills.BILLS GetF53Bill(DispenserUnit cassette)
        {
            if (cassette == null)
            {
                return 0;
            }

            if (cassette.Currency == Currency.Rubl)
            {
                switch (cassette.Value)
                {
                    case 20:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub200;
                    case 50:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub500;
                    case 100:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub1000;
                    case 200:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub2000;
                    case 500:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub5000;
                    case 1000:
                        return Fujitsu_F53.DenominationBills.BILLS.Rub10000;
                }
            }
            else if (cassette.Currency == Currency.Dollar)
            {
                switch (cassette.Value)
                {
                    case 1:
                    case 2:
                    case 5:
                    case 10:
                    case 20:
                    case 50:
                    case 100:
                        return Fujitsu_F53.DenominationBills.BILLS.EurBBalank;
                }
            }
            else if (cassette.Currency == Currency.Tenge)
            {
                switch (cassette.Value)
                {
                    case 1000:
                    case 2000:
                        return Fujitsu_F53.DenominationBills.BILLS.KtAlternative1;
                    case 5000:
                    case 10000:
                    case 20000:
                    case 50000:
                        return Fujitsu_F53.DenominationBills.BILLS.KtM5000;
                }
            }

            // A null cassette, any other currency or an unlisted value gives the enum's zero
            // value.
            return 0;
        }

        #endregion Helpers

        #endregion //Methods
    }
}
