/*
 * Serves the game catalogue to web clients through POST endpoints that read games, images,
 * categories and live tables from SQL Server procedures and tables. GetGames is the hub of this
 * flow. On its first call it starts a background thread, StartMesas, which refreshes the shared
 * static list of Evolution tables. It also refreshes the shared most-played list every 10 minutes,
 * then answers in one of three ways: HOT returns the cached list, LIVE builds entries from the
 * cached tables, and any other category runs the render procedure for the client. Image file names
 * are built from an id, a slot number and an extension taken from the stored content type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


using System.Data.SqlClient;
using GST.Core.CasinoOnline;
using GST.Core.AccessControl;
using GST.Core.FWK.DataAccess;
using System.Threading;
using System.Web.Http.Cors;

namespace CasinoOL.Controllers
{
    public partial class LandeTixController : ApiController
    {

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/TEST")]
        [HttpPost]
        public void test(JObject jsonData)
        {

            // Loads DayStats for the current moment and returns nothing to the caller.
            DayStats.Load(DateTime.Now);

        }
        /// <summary>
        /// Runs forever on the HiloMesas thread that GetGames starts. It wakes once a minute and
        /// reloads the table list when the 15-minute deadline has passed or the list is still null
        /// or empty.
        /// </summary>
        private static void StartMesas()
        {
            while (true)
            {

                // A null list counts as empty, so the first pass always loads.
                if (tEvolutionTables< DateTime.Now || (lEvolutionTables?.Count ?? 0) < 1)
                {
                    // The deadline moves before loading. If a load returns nothing and old data
                    // exists, the old data is kept until the next deadline. If no data exists yet,
                    // the empty-list check retries the load a minute later.
                    tEvolutionTables = DateTime.Now.AddMinutes(15);
                    List<EvolutionTables> eL = EvolutionTables.LoadAll();
                    if (eL.Count > 0)
                    {
                        // Only a non-empty result replaces the shared list, and it is fully loaded
                        // before being assigned, so readers see either the old list or the
                        // complete new one.
                        lEvolutionTables = eL;
                    }
                }


                Thread.Sleep(60000);

            }
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetGame")]
        [HttpPost]
        public ResponseGames GetGame(JObject jsonData)
        {

            // A second DataServer is created because the image reader is opened while the game
            // reader is still open around it.
            DataServer dsGames = new MsSQLServer(DataAccess.DSN);
            DataServer dsImages = new MsSQLServer(DataAccess.DSN);

            ResponseGames g = new ResponseGames();


            // IdGame is read through dynamic binding, so a request without IdGame fails here.
            string sgame = ((dynamic)jsonData).IdGame.Value;
            // Single quotes are doubled so the id stays inside the quoted T-SQL literal, for
            // example O'X becomes O''X.
            string sgameSql = (sgame ?? string.Empty).Replace("'", "''");
            using (SqlDataReader rdr = dsGames.GetReaderSQL(string.Format("dbo.LANDETIX_P_S_Games  '{0}'", sgameSql)))
            {
                // Only the first row is used. If no row comes back, g keeps its defaults with
                // IdMachine 0, and the image query below still runs and names images with that 0.
                if (rdr.Read())
                {
                    g.IdMachine = Convert.ToInt32(rdr["idmachine"]);
                    g.Name = rdr["Name"].ToString();
                    g.IntegratorGameId = rdr["IntegratorGameId"].ToString();
                    // A non-null, non-empty sub id is appended with a dash, so "123" and "A" give
                    // "123-A".
                    if (rdr["SubIntegratorGameId"] != System.DBNull.Value && rdr["SubIntegratorGameId"].ToString() != string.Empty)
                    {
                        g.IntegratorGameId = g.IntegratorGameId + "-" + rdr["SubIntegratorGameId"].ToString();
                    }

                    g.Description = rdr["Description"].ToString();
                    g.Categories = ResponseCategories.LoadxGame(g.IdMachine);
                }
                using (SqlDataReader rdrImages = dsImages.GetReaderSQL(string.Format("dbo.LANDETIX_P_S_GamesImages  '{0}'", sgameSql)))
                {

                    // x is the 1-based row position. Only rows 1 to 3 fill imagen, imagen2 and
                    // imagen3, and later rows are read but ignored.
                    int x = 1;

                    while (rdrImages.Read())
                    {
                        if (x == 1)
                        {
                            // Content types other than jpeg, png and gif leave the slot null, but
                            // x still advances, so slots follow row position. For example, a png
                            // in row 2 for IdMachine 57 gives imagen2 "57-2.png".
                            switch (rdrImages["ContentType"])
                            {
                                case "image/jpeg":
                                    g.imagen = g.IdMachine.ToString() + "-" + "1.jpg";
                                    break;
                                case "image/png":
                                    g.imagen = g.IdMachine.ToString() + "-" + "1.png";
                                    break;
                                case "image/gif":
                                    g.imagen = g.IdMachine.ToString() + "-" + "1.gif";
                                    break;
                            }
                        }
                        if (x == 2)
                        {
                            switch (rdrImages["ContentType"])
                            {
                                case "image/jpeg":
                                    g.imagen2 = g.IdMachine.ToString() + "-" + "2.jpg";
                                    break;
                                case "image/png":
                                    g.imagen2 = g.IdMachine.ToString() + "-" + "2.png";
                                    break;
                                case "image/gif":
                                    g.imagen2 = g.IdMachine.ToString() + "-" + "2.gif";
                                    break;
                            }
                        }
                        if (x == 3)
                        {
                            switch (rdrImages["ContentType"])
                            {
                                case "image/jpeg":
                                    g.imagen3 = g.IdMachine.ToString() + "-" + "3.jpg";
                                    break;
                                case "image/png":
                                    g.imagen3 = g.IdMachine.ToString() + "-" + "3.png";
                                    break;
                                case "image/gif":
                                    g.imagen3 = g.IdMachine.ToString() + "-" + "3.gif";
                                    break;
                            }
                        }
                        x++;

                    }


                }
            }
            return g;
        }

        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetGames")]
        [HttpPost]
        public List<ResponseGames> GetGames(JObject jsonData)
        {

            DataServer dsGames = new MsSQLServer(DataAccess.DSN);
          
            List<ResponseGames> Lgames = new List<ResponseGames>();
            ResponseGames g;
            // idClient stays 0 and liked stays false whenever the parsing block below fails.
            long idClient = 0;
            bool liked = false;

            // The null check avoids building a thread on most calls. CompareExchange lets only the
            // caller that swaps its thread into HiloMesas start it, and threads built by losing
            // callers are dropped without starting.
            if (HiloMesas == null && Interlocked.CompareExchange(ref HiloMesas, new Thread(() => StartMesas()), null) == null)
            {
                HiloMesas.Start();
            }

            // The deadline moves ten minutes ahead before the reload. The list is then replaced by
            // a fresh load that the HOT branch returns.
            if (tMorePlayed < DateTime.Now)
            {
                tMorePlayed = DateTime.Now.AddMinutes(10);
                lMorePlayed = LoadMorePlayed();
            }

            // IdClient and liked are parsed together, and any failure such as a missing field or a
            // non-numeric id is swallowed. If IdClient parses but liked is missing, idClient is
            // kept and liked is false.
            try
            {
                string x = ((dynamic)jsonData).IdClient.Value;
                idClient = Convert.ToInt64(x);
                if ((string)((dynamic)jsonData).liked.Value == "1") { liked = true; }else { liked=false; }
            } catch
            {

            }

            // These three fields are read outside the try, so a request missing any of them fails
            // here.
            string sCategory = (string)((dynamic)jsonData).category.Value;
            string sFeatures = (string)((dynamic)jsonData).features.Value;
            string sGameType = (string)((dynamic)jsonData).gameType.Value;

                                                                                                              
            if (sCategory=="HOT")
            {
                // Returns the shared cached list instance itself, with no per-client Liked flag
                // and no filtering by features or game type.
                return lMorePlayed;
            }
            else if (sCategory =="LIVE") 
            { 
                // Used as a prefix for table images given as relative paths.
                string Url = Configure.EvolutionUrl;
               

                // Any exception while building the live list is swallowed, and the entries added
                // so far are returned. For example, if the background thread has not yet loaded
                // lEvolutionTables, the foreach throws on null and an empty list comes back.
                try
                {

                    foreach (EvolutionTables evol in lEvolutionTables)
                    {
                        // An empty gameType returns every table, and any other value must equal
                        // gameTypeUnified exactly.
                        if (sGameType == String.Empty || evol.gameTypeUnified == sGameType)
                        {


                            g = new ResponseGames();
                            g.IdMachine = 0;
                            g.Name = evol.name;
                            g.Manufacturer = evol.gameProvider;
                            g.IntegratorGameId = evol.gameTypeUnified + "-" + evol.tableId;
                            g.Description = evol.name;
                            if (evol.image!="")
                            {
                                // Images starting with http in any letter case are used as given,
                                // and others are appended to EvolutionUrl. An empty image leaves
                                // imagen null.
                                if (evol.image.ToUpper().StartsWith("HTTP"))
                                {
                                    g.imagen = evol.image;
                                } else
                                {
                                    g.imagen = Url + evol.image;
                                }
                                
                            }
                            g.Integrator = "EV";
                            g.Features = evol.features.ToString();
                            // For example, betMin 1000 and betMax 50000 give "$ 1,000 - $ 50,000",
                            // with separators following the current culture.
                            g.BetLimits = String.Format("$ {0:#,##0} - $ {1:#,##0}", evol.betMin, evol.betMax);
                            g.Dealer = evol.Dealer;
                            g.Players = evol.Players.ToString();
                            Lgames.Add(g);
                        }
                    }

                } catch
                {

                }
            }else
            {
                // Quotes are doubled for the two text parameters. idClient is numeric, so it is
                // inserted unquoted.
                string sCategorySql = (sCategory ?? string.Empty).Replace("'", "''");
                string sFeaturesSql = (sFeatures ?? string.Empty).Replace("'", "''");
                using (SqlDataReader rdr = dsGames.GetReaderSQL(string.Format("dbo.LANDETIX_P_S_Landetix_RenderGames  '{0}', '{1}',{2}", sCategorySql, sFeaturesSql, idClient)))
                {
                    while (rdr.Read())
                    {
                        // With liked set, only rows whose Liked column is non-null are kept;
                        // without it, every row is returned.
                        if (liked == false || (liked == true && rdr["Liked"] != System.DBNull.Value))
                        {


                            g = new ResponseGames();
                            g.IdMachine = Convert.ToInt32(rdr["idmachine"]);
                            g.Name = rdr["Name"].ToString();
                            g.Manufacturer = rdr["Manufacturer"].ToString();
                            g.IntegratorGameId = rdr["IntegratorGameId"].ToString();
                            if (rdr["SubIntegratorGameId"] != System.DBNull.Value && rdr["SubIntegratorGameId"].ToString() != string.Empty)
                            {
                                g.IntegratorGameId = g.IntegratorGameId + "-" + rdr["SubIntegratorGameId"].ToString();
                            }
                            g.Description = rdr["Description"].ToString();
                            g.imagen = (rdr["imagen"] == System.DBNull.Value ? string.Empty : rdr["imagen"].ToString());
                            g.ContentType = (rdr["ContentType"] == System.DBNull.Value ? string.Empty : rdr["ContentType"].ToString());
                            g.Integrator = rdr["Integrator"].ToString();
                            // Any non-null Liked value counts as liked, whatever it holds.
                            g.Liked = (rdr["Liked"] == System.DBNull.Value ? false : true);
                            g.Features = rdr["Features"] == System.DBNull.Value ? "" : rdr["Features"].ToString();

                            // The imagen column is used as a base name, so base "57" with
                            // image/png becomes "57-1.png". An empty or other content type leaves
                            // the base name unchanged.
                            switch (g.ContentType)
                            {
                                case "image/jpeg":
                                    g.imagen = g.imagen + "-" + "1.jpg";
                                    break;
                                case "image/png":
                                    g.imagen = g.imagen + "-" + "1.png";
                                    break;
                                case "image/gif":
                                    g.imagen = g.imagen + "-" + "1.gif";
                                    break;
                            }
                            Lgames.Add(g);

                        }
                    }
                }
            }
            return Lgames;
        }

        /// <summary>
        /// Maps rows from the most-played procedure the same way as the render branch of GetGames,
        /// but without the Liked flag. GetGames stores the result as the HOT cache.
        /// </summary>
        public static List<ResponseGames> LoadMorePlayed()
        {
            DataServer dsGames = new MsSQLServer(DataAccess.DSN);
            List<ResponseGames> Lgames = new List<ResponseGames>();
            ResponseGames g;

            using (SqlDataReader rdr = dsGames.GetReaderSQL(string.Format("dbo.LANDETIX_P_S_Landetix_RenderGamesMorePlayed")))
            {
                while (rdr.Read())
                {
                    g = new ResponseGames();
                    g.IdMachine = Convert.ToInt32(rdr["idmachine"]);
                    g.Name = rdr["Name"].ToString();
                    g.Manufacturer = rdr["Manufacturer"].ToString();
                    g.IntegratorGameId = rdr["IntegratorGameId"].ToString();
                    if (rdr["SubIntegratorGameId"] != System.DBNull.Value && rdr["SubIntegratorGameId"].ToString() != string.Empty)
                    {
                        g.IntegratorGameId = g.IntegratorGameId + "-" + rdr["SubIntegratorGameId"].ToString();
                    }

                    g.Description = rdr["Description"].ToString();
                    g.imagen = (rdr["imagen"] == System.DBNull.Value ? string.Empty : rdr["imagen"].ToString());
                    g.ContentType = (rdr["ContentType"] == System.DBNull.Value ? string.Empty : rdr["ContentType"].ToString());
                    g.Integrator = rdr["Integrator"].ToString();
                    g.Features = rdr["Features"] == System.DBNull.Value ? "" : rdr["Features"].ToString();

                    switch (g.ContentType)
                    {
                        case "image/jpeg":
                             g.imagen = g.imagen + "-1.jpg";
                            break;
                        case "image/png":
                            g.imagen = g.imagen + "-1.png";
                            break;
                        case "image/gif":
                             g.imagen = g.imagen + "-1.gif";
                            break;
                    }
                    Lgames.Add(g);

                }
            }
            return Lgames;
        }
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [Route("api/LandeTix/GetCategories")]
        [HttpPost]
        public List<ResponseCategories> GetCategories(JObject jsonData)
        {

            DataServer dsGames = new MsSQLServer(DataAccess.DSN);
            
            List<ResponseCategories> lstResponse = new List<ResponseCategories>();
            ResponseCategories Response;

            // Returns only categories of type C marked visible, in their stored order.
            using (SqlDataReader rdr = dsGames.GetReaderSQL(string.Format("select * from LANDETIX_Categories where Type='C' and visible=1 order by OrderCategory")))
            {

                while (rdr.Read())
                {
                    Response = new ResponseCategories();
                    Response.IdCategory = Convert.ToInt32(rdr["IdCategory"]);
                    Response.Name = rdr["Name"].ToString();
                    Response.ShortName = rdr["ShortName"].ToString();
                    // IsLive carries the column's text form as-is.
                    Response.IsLive = rdr["IsLiveGame"].ToString();                    
                    Response.Type = rdr["Type"].ToString();

                    // Category images use "id.ext" with no slot suffix, so category 4 with
                    // image/jpeg gives "4.jpg". Any other content type leaves imagen null.
                    switch (rdr["ContentType"])
                    {
                        case "image/jpeg":
                            Response.imagen = Response.IdCategory.ToString() + "." + "jpg";
                            break;
                        case "image/png":
                            Response.imagen = Response.IdCategory.ToString() + "." + "png";
                            break;
                        case "image/gif":
                            Response.imagen = Response.IdCategory.ToString() + "." + "gif";
                            break;
                    }

                    lstResponse.Add(Response);

                }
            }
            return lstResponse;
        }


    }
}
