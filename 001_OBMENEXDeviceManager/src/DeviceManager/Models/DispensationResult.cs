using OBMENEX.Models;
using System.Linq;

namespace OBMENEX.DeviceManager.Models
{
    public class DispensationResult
    {
        private Document[] _docsToDispense;
        private Document[] _dispensedDocs;
        private Document[] _totalDispensedDocs;
        private decimal _amountRequested = -1;
        private decimal _amountDispensed = -1;

        /// <summary>
        /// Сумма запрашиваемой к выдаче и простановленная.
        /// </summary>
        public decimal OriginalAmountRequested { get; set; }

        /// <summary>
        /// Фактически выданная сумма.
        /// </summary>
        public decimal TotalAmountDispensed { get; set; }

        /// <summary>
        /// Сумма запрашиваемая к выдаче.
        /// </summary>
        public decimal AmountRequested
        {
            get => _amountRequested != -1 
                ? _amountRequested 
                : _amountRequested = DocsToDispense?.Sum(x => x.Count * x.Value) ?? 0;
        }

        /// <summary>
        /// Фактически выданная сумма.
        /// </summary>
        public decimal AmountDispensed
        {
            get => _amountDispensed != -1
                ? _amountDispensed
                : _amountDispensed = DispensedDocs?.Sum(x => x.Count * x.Value) ?? 0;
        }

        /// <summary>
        /// Сумма не выданная.
        /// </summary>
        public decimal AmountNotDispensed { get; set; }

        /// <summary>
        /// Сумма преобразования ожидаемого к расходованию и фактически выданного.
        /// </summary>
        public decimal ExpectedRemaining { get; set; }

        /// <summary>
        /// Сумма запрашиемая к выдаче.
        /// </summary>
        public Document[] DocsToDispense
        {
            get => _docsToDispense;
            set => _docsToDispense = value != null ? value.OrderByDescending(x => x.Value).ToArray() : null;
        }

        /// <summary>
        /// Фактически выданная сумма.
        /// </summary>
        public Document[] DispensedDocs
        {
            get => _dispensedDocs;
            set => _dispensedDocs = value != null ? value.OrderByDescending(x => x.Value).ToArray() : null;
        }

        /// <summary>
        /// Сумма не выданная.
        /// </summary>
        public Document[] DocsToIgnoreNext { get; set; }

        public Document[] TotalDispensedDocs
        {
            get => _totalDispensedDocs ?? _dispensedDocs;
            set => _totalDispensedDocs = value != null ? value.OrderByDescending(x => x.Value).ToArray() : null;
        }

        public DeviceResponse<Document[]>[] DeviceResponses { get; set; }

        public bool Cancelled { get; set; }
    }
}
