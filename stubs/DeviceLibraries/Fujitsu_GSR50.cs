// Stand-in for Fujitsu_GSR50, the GSR50 recycler library: only the member that 001's Gsr50 names.
using OBMENEX.Models;
using System;

namespace Fujitsu_GSR50
{
    public class GSR50
    {
        public event Action<Document> CashAccepted;
    }
}
