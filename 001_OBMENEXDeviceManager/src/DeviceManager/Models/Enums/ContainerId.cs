/*
 * Fixed string names for the cash containers. CcTalk compares container ids with these by string
 * equality and tags each accepted coin with CcTalk_Cashbox, so changing a string changes which
 * containers match.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public class ContainerId
    {
        public static readonly string Unknown = nameof(Unknown);

        public static readonly string CcTalk_Cashbox = "ccTalk.Cashbox";
        /// <summary>
        /// CcTalk resolves the three hopper ids to the configured hoppers of value 1, 5 and 10.
        /// </summary>
        public static readonly string CcTalk_Hopper01 = "ccTalk.Hopper01";
        public static readonly string CcTalk_Hopper05 = "ccTalk.Hopper05";
        public static readonly string CcTalk_Hopper10 = "ccTalk.Hopper10";

        public static readonly string F53_Cassette020 = "F53.Cassette020";
        public static readonly string F53_Cassette050 = "F53.Cassette050";
        public static readonly string F53_Cassette100 = "F53.Cassette100";

        public static readonly string GSR_Recycler020 = "GSR.Recycler020";
        public static readonly string GSR_Recycler050 = "GSR.Recycler050";
        public static readonly string GSR_Recycler100 = "GSR.Recycler100";
        public static readonly string GSR_Recycler200 = "GSR.Recycler200";
        public static readonly string GSR_Recycler500 = "GSR.Recycler500";
        public static readonly string GSR_Cashbox = "GSR.Cashbox";

        public static readonly string Sc_Cashbox = "Sc.Cashbox";
    }
}
