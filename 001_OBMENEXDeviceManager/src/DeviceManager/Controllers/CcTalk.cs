/*
 * Exposes a ccTalk coin acceptor and hopper controller. Open, Close, Enable, Disable, Reset,
 * Dispense and Empty each finish on a worker thread and return a successful Response without any
 * device call, and Dispense reports every requested document as paid out. The only changing state
 * is the acceptance flag: Enable and Reset set it and Disable clears it. SimulateInsertion and the
 * private CCTALKV2 message handler turn coins into Document objects raised through CoinAccepted.
 * The private helpers use the hopper configuration to turn container ids, coin values and hopper
 * indices into CCTALKV2 hopper nodes, per-hopper counts and dispensed-document results.
 */
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Enums;
using OBMENEX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OBMENEX.DeviceManager.Controllers
{
    internal class CcTalk
    {
        #region Fields

        /// <summary>
        /// Hopper layout from the constructor, where each unit links a coin value to a hopper
        /// index; every helper below looks hoppers up here by value or by index.
        /// </summary>
        private DispenserUnit[] _hoppersConfiguration;

        /// <summary>
        /// Gate for SimulateInsertion: it starts false, so inserted coins are ignored until Enable
        /// or Reset runs, and Disable sets it back to false.
        /// </summary>
        private bool _isEnabledForAcceptance;

        #endregion //Fields

        #region Event

        /// <summary>
        /// Raised once per coin with a one-count Document; SimulateInsertion checks the acceptance
        /// flag first, but the CCTALKV2 message handler raises it without that check.
        /// </summary>
        internal event Action<Document> CoinAccepted;

        #endregion //Event

        internal CcTalk(DispenserUnit[] hoppersConfiguration)
        {
            _hoppersConfiguration = hoppersConfiguration;
        }

        internal async Task<Response> Close()
        {
            // Close has nothing to release here; Task.Run only gives it the same asynchronous
            // shape as the other device calls.
            return await Task.Run(() =>
            {
                return new Response 
                {
                    Action = DeviceAction.Close,
                    Successful = true
                };
            });
        }

        internal async Task<Response> Disable()
        {
            _isEnabledForAcceptance = false;

            return await Task.Run(() =>
            {
                return new Response
                {
                    Action = DeviceAction.Open,
                    Successful = true
                };
            });
        }

        /// <summary>
        /// Echoes the requested documents as the result, so callers see every requested count as
        /// fully paid out; no hopper lookup or 20-coin cap is applied.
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
        /// containerId is not read, and the response carries no Result document.
        /// </summary>
        internal async Task<Response<Document>> Empty(string containerId)
        {
            return await Task.Run(() =>
            {
                return new Response<Document>
                {
                    Action = DeviceAction.Empty,
                    Successful = true
                };
            });
        }

        internal async Task<Response> Enable()
        {
            _isEnabledForAcceptance = true;

            return await Task.Run(() =>
            {
                return new Response
                {
                    Action = DeviceAction.Open,
                    Successful = true
                };
            });
        }

        internal async Task<Response> Reset()
        {
            // Reset re-enables acceptance in the same way Enable does.
            _isEnabledForAcceptance = true;

            return await Task.Run(() =>
            {
                return new Response
                {
                    Action = DeviceAction.Open,
                    Successful = true
                };
            });
        }

        /// <summary>
        /// The port only comes back inside Params as an anonymous object; no connection is made.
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

        /// <summary>
        /// Always false, so callers never see a low hopper level from this class.
        /// </summary>
        internal bool IsLevelLow() //Уровень низкий.
        {
            return false;
        }
        
        internal void SimulateInsertion(Document doc)
        {
            // Non-coin documents, and any insertion while acceptance is off, are dropped with no
            // event.
            if (doc.Type != DocumentType.Coin || !_isEnabledForAcceptance)
                return;

            CoinAccepted?.Invoke(doc);
        }

        #region Methods

        #region CcTalk


        private void CcTalk_MessageReceive(CCTALKV2.Response res)
        {
            // Only device event responses can carry an accepted coin; other response kinds are
            // ignored.
            if (res.DeviceAction == CCTALKV2.Response.DeviceActions.Event)
            {
                // A coin value of zero or below means no coin was recognised, so nothing is
                // raised.
                if (res.AceptorCoin.ValueDecimal > 0)
                {
                    // Each event counts as one coin, recorded as rubles and routed to the cashbox
                    // container rather than to a hopper.
                    CoinAccepted?.Invoke(new Document
                    {
                        Value = res.AceptorCoin.Value,
                        Type = DocumentType.Coin,
                        Inserted = true,
                        Currency = Currency.Rubl,
                        Count = 1,
                        ContainerId = ContainerId.CcTalk_Cashbox
                    });
                }
            }
        }

        #endregion CcTalk

        #region Helpers

        /// <summary>
        /// Maps the three hopper container ids to the configured units of value 1, 5 and 10; any
        /// other id, or a missing unit of that value, gives null.
        /// </summary>
        private DispenserUnit GetDispenserUnitByContainerId(string containerId)
        {
            if (containerId == ContainerId.CcTalk_Hopper01)
            {
                return _hoppersConfiguration.FirstOrDefault(x => x.Value == 1);
            }
            else if (containerId == ContainerId.CcTalk_Hopper05)
            {
                return _hoppersConfiguration.FirstOrDefault(x => x.Value == 5);
            }
            else if (containerId == ContainerId.CcTalk_Hopper10)
            {
                return _hoppersConfiguration.FirstOrDefault(x => x.Value == 10);
            }

            return null;
        }

        /// <summary>
        /// Resolves a hopper container id to its node through the unit's Index. With the default
        /// configuration, Hopper05 finds Index 5 and returns Hopper2. An unknown id or a missing
        /// unit falls back to index 0, which GetNodeByIndex turns into the zero node value.
        /// </summary>
        private CCTALKV2.StatusNodes.NODES GetNodeByContainerId(string containerId)
        {
            if (containerId == ContainerId.CcTalk_Hopper01)
            {
                return GetNodeByIndex(GetDispenserUnitByContainerId(containerId)?.Index ?? 0);
            }
            else if (containerId == ContainerId.CcTalk_Hopper05)
            {
                return GetNodeByIndex(GetDispenserUnitByContainerId(containerId)?.Index ?? 0);
            }
            else if (containerId == ContainerId.CcTalk_Hopper10)
            {
                return GetNodeByIndex(GetDispenserUnitByContainerId(containerId)?.Index ?? 0);
            }

            return 0;
        }

        /// <summary>
        /// Same lookup keyed by coin value. The value must match a configured hopper, because the
        /// found unit's Index is read directly.
        /// </summary>
        private CCTALKV2.StatusNodes.NODES GetNodeByValue(decimal value)
        {
            switch (value)
            {
                case 1:
                    return GetNodeByIndex(_hoppersConfiguration.FirstOrDefault(
                        x => x.Value == 1).Index);
                case 5:
                    return GetNodeByIndex(_hoppersConfiguration.FirstOrDefault(
                        x => x.Value == 5).Index);
                case 10:
                    return GetNodeByIndex(_hoppersConfiguration.FirstOrDefault(
                        x => x.Value == 10).Index);
            }

            return 0;
        }

        /// <summary>
        /// Only hopper indices 4, 5 and 7 have nodes, which matches the default
        /// CcTalkConfiguration; every other index returns the enum's zero value.
        /// </summary>
        private CCTALKV2.StatusNodes.NODES GetNodeByIndex(byte index)
        {
            switch (index)
            {
                case 4:
                    return CCTALKV2.StatusNodes.NODES.Hopper1;
                case 5:
                    return CCTALKV2.StatusNodes.NODES.Hopper2;
                case 7:
                    return CCTALKV2.StatusNodes.NODES.Hopper3;
            }

            return 0;
        }

        /// <summary>
        /// Finds the hopper at index, then the requested document of the same value, and caps its
        /// count at 20 per hopper. A request of 35 coins gives 20 and a request of 7 gives 7; no
        /// hopper or no matching document gives 0.
        /// </summary>
        private byte GetDocsCountToDispense(byte index, IEnumerable<Document> docs)
        {
            var unit = _hoppersConfiguration.FirstOrDefault(x => x.Index == index);

            if (unit == null)
                return 0;

            var doc = docs.FirstOrDefault(x => x.Value == unit.Value);

            if (doc == null)
                return 0;

            return (byte)(doc.Count > 20 ? 20 : doc.Count);
        }

        /// <summary>
        /// Builds one result per requested document from the first response whose node matches that
        /// hopper, using its CountDispense or 0 if there is none; every requested value needs a
        /// configured hopper. Zero counts are then removed. For example, 3 of value 5 and 2 of
        /// value 10, with only Hopper2 reporting 3, returns a single document of three 5-value
        /// coins.
        /// </summary>
        private Document[] GetDispensedDocs(
            IEnumerable<Document> docsToDisp,
            IEnumerable<CCTALKV2.Response> res)
        {
            var docs = new List<Document>();
            DispenserUnit unit;
            byte unitIndex;

            foreach (var docToDisp in docsToDisp)
            {
                unit = _hoppersConfiguration.FirstOrDefault(x => x.Value == docToDisp.Value);
                unitIndex = unit.Index;
                var node = GetNodeByIndex(unitIndex);

                var doc = new Document
                {
                    ContainerId = DeviceManager.GetContainerId(unit),
                    Count = res.FirstOrDefault(x => x.NODE == node)?.CountDispense ?? 0,
                    Currency = unit.Currency,
                    Inserted =  false,
                    Type = unit.DocType,
                    Value = unit.Value
                };

                docs.Add(doc);
            }

            return docs.Where(x => x.Count > 0).ToArray();
        }

        #endregion Helpers

        #endregion Methods
    }
}
