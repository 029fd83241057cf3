namespace BelvaNia
{
    /// <summary>
    /// D-Level commands the controllers issue, by their two-letter names (the names DLib's CreateCommand takes
    /// and CommandCompletedEventArgs.Command.Name gives back); None for the driver's own Connect/Disconnect reply
    /// </summary>
    internal enum KnownCommands
    {
        None = 0,
        BD, BK, BZ, CL, CP, CR, DB, DD, DP, EK, FK, FP, HT, IC, ID, IV, JR, LD, LE, LG, MI, MJ, MR, MW, NS,
        PI, PN, RJ, RS, RT, S1, S3, SB, SC, SG, SI, SN, SO, SS, ST, SY, TC, TO, W1, WC, WP
    }
}
