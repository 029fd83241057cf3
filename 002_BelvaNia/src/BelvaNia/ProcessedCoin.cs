/*
 * Holds a coin ID and its route as two settable unsigned values, both given at construction.
 */
namespace BelvaNia
{
    internal class ProcessedCoin
    {
        public uint CoinID { get; set; }
        public uint Route { get; set; }

        public ProcessedCoin(uint id, uint route)
        {
            this.CoinID = id;
            this.Route = route;
        }
    }
}
