namespace GST.Core.CasinoOnline
{
    /// <summary>
    /// A live casino table.
    /// </summary>
    public class EvolutionTables
    {
        public string tableId { get; set; }
        public string name { get; set; }
        public string gameTypeUnified { get; set; }
        public string gameProvider { get; set; }
        public string image { get; set; }
        public string features { get; set; }
        public decimal betMin { get; set; }
        public decimal betMax { get; set; }
        public string Dealer { get; set; }
        public int Players { get; set; }
    }
}
