/*
 * Reads the live casino tables into a list, one object per row, ordered by name and then tableId.
 * Any failure while reading gives an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;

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

        /// <summary>
        /// The live tables open now, by name. Returns an empty list when they cannot be read, so a
        /// caller refreshing its copy keeps the last one it had.
        /// </summary>
        public static List<EvolutionTables> LoadAll()
        {
            List<EvolutionTables> tables = new List<EvolutionTables>();
            try
            {
                // Uses its own connection, which is closed when the reader is disposed at the end
                // of the using block, including when an exception is thrown.
                using (SqlDataReader dr = new MsSQLServer(DataAccess.DSN).GetReader(
                    "SELECT tableId, name, gameTypeUnified, gameProvider, image, features, betMin, betMax, Dealer, Players FROM LANDETIX_LiveTables ORDER BY name, tableId"))
                {
                    while (dr.Read())
                    {
                        // NULL text columns become empty strings through DBNull's ToString, except
                        // Dealer, which stays null. A NULL betMin, betMax or Players throws, and
                        // that empties the whole list.
                        tables.Add(new EvolutionTables
                        {
                            tableId = dr["tableId"].ToString(),
                            name = dr["name"].ToString(),
                            gameTypeUnified = dr["gameTypeUnified"].ToString(),
                            gameProvider = dr["gameProvider"].ToString(),
                            image = dr["image"].ToString(),
                            features = dr["features"].ToString(),
                            betMin = Convert.ToDecimal(dr["betMin"]),
                            betMax = Convert.ToDecimal(dr["betMax"]),
                            Dealer = dr["Dealer"] == DBNull.Value ? null : dr["Dealer"].ToString(),
                            Players = Convert.ToInt32(dr["Players"])
                        });
                    }
                }
            }
            catch (Exception)
            {
                // Discards the rows read before the failure, so the result is either every table
                // or none.
                tables.Clear();
            }
            return tables;
        }
    }
}
