/*
 * Checks the game catalog routes (games, categories, features, themes, favourites, banners and
 * image upload) against rows each test inserts itself. Category short names and game names all
 * start with a Db.Unique prefix. Mine keeps only the rows with that prefix, so rows from other
 * tests or earlier runs do not disturb the ordered comparisons. Category writes the type letter
 * (C, F or T) that the routes filter on, Game links a game to categories, and Images adds image
 * rows whose order sets the numbered image names. The PlayedGames fixture runs once, before the
 * class's first test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CasinoOL.Tests
{
    /// <summary>The game catalog: games, categories, favourites, banners and images (LandeTixController.Games.cs, .Catalog.cs).</summary>
    public class CatalogTests : IClassFixture<CatalogTests.PlayedGames>
    {
        /// <summary>Games played once and twice (by no client, IdClient 0), made before any test of the class asks for games (the most played list is kept 10 minutes).</summary>
        public class PlayedGames
        {
            /// <summary>
            /// Adds one game played once and another played twice, so the HOT list has sessions
            /// with different counts to order.
            /// </summary>
            public PlayedGames()
            {
                // Selecting from seq_1_to_2 with seq <= n yields n rows, so game n gets n
                // sessions.
                foreach (int n in new[] { 1, 2 })
                    Db.Scalar("INSERT INTO GameSession (IdClient, IdMachine, Manufacturer, GameName, DateStart) SELECT 0, @g, 'M', 'G', NOW() FROM seq_1_to_2 WHERE seq <= @n",
                        ("@g", Game(Db.Unique("Hot"))), ("@n", n));
            }
        }

        /// <summary>
        /// The name is always "Cat " followed by the short name, which is what GetGames reports as
        /// a feature name. A null contentType means the category has no image.
        /// </summary>
        static long Category(string type, string shortName, int order = 0, string contentType = null, int visible = 1, int live = 0) =>
            Db.Long(@"INSERT INTO LANDETIX_Categories (Name, ShortName, IsLiveGame, Type, ContentType, Visible, OrderCategory)
VALUES (CONCAT('Cat ', @s), @s, @l, @t, @ct, @v, @o); SELECT LAST_INSERT_ID();", ("@s", shortName), ("@l", live), ("@t", type), ("@ct", contentType), ("@v", visible), ("@o", order));

        /// <summary>
        /// Every game uses IntegratorGameId vs20. A non-null sub is appended by GetGame as
        /// "vs20-sub".
        /// </summary>
        static long Game(string name, string sub = null, params long[] categories)
        {
            long id = Db.Long(@"INSERT INTO LANDETIX_Games (Name, Manufacturer, Integrator, IntegratorGameId, SubIntegratorGameId, Description)
VALUES (@n, 'Pragmatic', 'PP', 'vs20', @sub, 'Desc'); SELECT LAST_INSERT_ID();", ("@n", name), ("@sub", sub));
            foreach (long c in categories) Db.Scalar("INSERT INTO LANDETIX_GameCategory (IdMachine, IdCategory) VALUES (@g, @c)", ("@g", id), ("@c", c));
            return id;
        }

        /// <summary>
        /// OrderImage follows the argument order, which numbers the image files from 1 in GetGame
        /// and GetGames.
        /// </summary>
        static void Images(long game, params string[] contentTypes)
        {
            for (int i = 0; i < contentTypes.Length; i++)
                Db.Scalar("INSERT INTO LANDETIX_GamesImages (IdMachine, ContentType, OrderImage) VALUES (@g, @ct, @o)", ("@g", game), ("@ct", contentTypes[i]), ("@o", i));
        }

        static JArray Games(string category, string features = "", string gameType = "", long client = 0, string liked = "0") =>
            (JArray)Api.Post("GetGames", new { IdClient = client.ToString(), liked, category, features, gameType });

        /// <summary>
        /// Filters the JSON array on the prefix of one field, ShortName by default, so assertions
        /// see only this test's rows.
        /// </summary>
        static System.Collections.Generic.List<JToken> Mine(string route, object body, string u, string field = "ShortName") =>
            Api.Post(route, body).Where(x => ((string)x[field]).StartsWith(u)).ToList();

        static bool Upload(string type, string id, string format, string image) =>
            (bool)Api.Post("UploadImage", new { Type = type, IdImage = id, Format = format, Image = image });

        /// <summary>
        /// Reads a value from the AplicationParameter table, which is where the image folders and
        /// the Evolution URL are configured.
        /// </summary>
        static string Setting(string name) => (string)Db.Scalar("SELECT Value FROM AplicationParameter WHERE IdAplication = 14 AND Name = @n", ("@n", name));

        /// <summary>
        /// Takes the fixture only so that its sessions exist before any test runs.
        /// </summary>
        public CatalogTests(PlayedGames played) { }

        [Fact]
        public void GetGame_answers_the_game_with_its_categories_and_three_images()
        {
            string u = Db.Unique("gg");
            long c = Category("C", u + "c", contentType: "image/png"), f = Category("F", u + "f");
            long id = Game(u, "b", c, f);
            // Four images are added, but only the first three are returned. Each name is the game
            // id, a dash, the position, and an extension taken from the content type.
            Images(id, "image/png", "image/jpeg", "image/gif", "image/png");

            var r = Api.Post("GetGame", new { IdGame = id.ToString() });

            Assert.Equal(u, (string)r["Name"]);
            Assert.Equal("vs20-b", (string)r["IntegratorGameId"]);
            Assert.Equal(new[] { $"{id}-1.png", $"{id}-2.jpg", $"{id}-3.gif" }, new[] { (string)r["imagen"], (string)r["imagen2"], (string)r["imagen3"] });
            // The game lists both its C and its F category, sorted here because no order is
            // expected.
            Assert.Equal(new[] { u + "c", u + "f" }, r["Categories"].Select(x => (string)x["ShortName"]).OrderBy(x => x));
            Assert.Equal($"{c}.png", (string)r["Categories"].Single(x => (long)x["IdCategory"] == c)["imagen"]);
        }

        [Fact]
        public void GetGames_lists_the_games_of_the_category_having_the_feature_or_theme()
        {
            string u = Db.Unique("gs");
            long c = Category("C", u + "c"), f = Category("F", u + "f"), t = Category("T", u + "t");
            long a = Game(u + "A", null, c, f), b = Game(u + "B", null, c, t);
            Game(u + "D", null, f);
            Images(a, "image/gif");

            // Game D is only in the feature category, so listing category c returns A and B in
            // insertion order.
            var all = Games(u + "c");
            Assert.Equal(new[] { a, b }, all.Select(x => (long)x["IdMachine"]));
            Assert.Equal($"{a}-1.gif", (string)all[0]["imagen"]);
            // A game without images answers an empty string, not null.
            Assert.Equal("", (string)all[1]["imagen"]);
            Assert.Equal("Cat " + u + "f", (string)all[0]["Features"]);
            // Passing a feature or theme short name as features keeps only the games linked to it.
            Assert.Equal(new[] { a }, Games(u + "c", u + "f").Select(x => (long)x["IdMachine"]));
            Assert.Equal(new[] { b }, Games(u + "c", u + "t").Select(x => (long)x["IdMachine"]));
        }

        [Fact]
        public void GetGames_HOT_lists_the_most_played_games_first()
        {
            var hot = Games("HOT");

            Assert.NotEmpty(hot);
            // Counts every session of each listed game, so the list must not rise anywhere from
            // one entry to the next.
            var plays = hot.Select(x => Db.Long("SELECT COUNT(*) FROM GameSession WHERE IdMachine = @g", ("@g", (long)x["IdMachine"]))).ToList();
            Assert.Equal(plays.OrderByDescending(p => p), plays);
        }

        [Fact]
        public void GetGames_LIVE_lists_the_loaded_live_tables_of_the_game_type()
        {
            JArray live = null;
            // Live tables appear some time after the service starts, so the list is polled once a
            // second for up to 75 seconds.
            for (int i = 0; i < 75 && (live == null || live.Count == 0); i++)
            {
                if (i > 0) Thread.Sleep(1000);
                live = Games("LIVE");
            }

            var roulette = live.Single(x => (string)x["IntegratorGameId"] == "roulette-LightningTable01");
            // A live table's image is the configured EvolutionUrl followed by a file name, and its
            // bet limits are preformatted text.
            Assert.Equal(Setting("EvolutionUrl") + "lightning-roulette.jpg", (string)roulette["imagen"]);
            Assert.Equal("$ 20 - $ 500,000", (string)roulette["BetLimits"]);
            Assert.Equal("http://127.0.0.1:8080/live/img/blackjack-vip.jpg", (string)live.Single(x => (string)x["Name"] == "Blackjack VIP A")["imagen"]);
            // The gameType filter keeps only tables whose IntegratorGameId starts with that type.
            Assert.All(Games("LIVE", gameType: "roulette"), x => Assert.StartsWith("roulette-", (string)x["IntegratorGameId"]));
        }

        [Fact]
        public void GetCategories_lists_the_visible_categories_in_order_with_their_image()
        {
            string u = Db.Unique("gc");
            // Created in reverse order, so the result can only be first then second if it is
            // sorted by OrderCategory rather than by id.
            long second = Category("C", u + "2", 2), first = Category("C", u + "1", 1, "image/jpeg");
            Category("C", u + "h", 0, visible: 0);
            Category("F", u + "f");

            var mine = Mine("GetCategories", new { }, u);

            Assert.Equal(new[] { first, second }, mine.Select(x => (long)x["IdCategory"]));
            Assert.Equal($"{first}.jpg", (string)mine[0]["imagen"]);
            // A category with no content type answers a null image, unlike games, which answer an
            // empty string.
            Assert.Null((string)mine[1]["imagen"]);
        }

        [Fact]
        public void GetFeatures_answers_the_live_features_for_L_and_the_others_otherwise()
        {
            string u = Db.Unique("gf");
            long live = Category("F", u + "l", live: 1, contentType: "image/gif"), other = Category("F", u + "o");

            // Category L returns only the features marked IsLiveGame, and any other value returns
            // the rest.
            var forLive = Mine("GetFeatures", new { category = "L" }, u);
            var forOther = Mine("GetFeatures", new { category = "C" }, u);

            Assert.Equal(live, (long)forLive.Single()["IdCategory"]);
            Assert.Equal($"{live}.gif", (string)forLive.Single()["imagen"]);
            Assert.Equal(other, (long)forOther.Single()["IdCategory"]);
        }

        [Fact]
        public void GetTematics_lists_the_visible_themes()
        {
            string u = Db.Unique("gt");
            long theme = Category("T", u + "t", contentType: "image/png");
            // The hidden theme and the feature category must both be left out.
            Category("T", u + "h", visible: 0);
            Category("F", u + "f");

            var mine = Mine("GetTematics", new { }, u);

            Assert.Equal(theme, (long)mine.Single()["IdCategory"]);
            Assert.Equal($"{theme}.png", (string)mine.Single()["imagen"]);
        }

        [Fact]
        public void SetLiked_adds_and_removes_a_favourite_that_GetGames_liked_shows()
        {
            string u = Db.Unique("sl");
            long client = Db.NewClient(u, "Secreta1");
            long c = Category("C", u);
            long a = Game(u + "A", null, c), b = Game(u + "B", null, c);
            object Like(long game, string like) => Api.Post("SetLiked", new { IdClient = client.ToString(), IdMachine = game.ToString(), Like = like });

            // Liking the same game twice and liking a game id that does not exist must still leave
            // exactly one favourite row.
            Like(a, "1");
            Like(a, "1");
            Like(999999999, "1");
            Assert.Equal(1, Db.Long("SELECT COUNT(*) FROM LANDETIX_ClientFavorites WHERE IdClient = @c", ("@c", client)));
            var liked = Games(u, client: client, liked: "1");
            Assert.Equal(a, (long)liked.Single()["IdMachine"]);
            Assert.True((bool)liked.Single()["Liked"]);
            // Without the liked filter, every game of the category is returned, each with its own
            // Liked flag.
            Assert.Equal(new[] { true, false }, Games(u, client: client).Select(x => (bool)x["Liked"]));

            Like(a, "0");
            Assert.Empty(Games(u, client: client, liked: "1"));
        }

        [Fact]
        public void LoadBanners_shows_the_visible_banners_inside_their_dates()
        {
            string u = Db.Unique("bn");
            // Of the five banners, only shown (no start, ends tomorrow) and bare (started
            // yesterday, no end) are visible and inside their dates. hidden is not visible, past
            // has ended, and future has not started.
            Db.Scalar(@"INSERT INTO LANDETIX_Advertising (Name, FileName, URL, Visible, DateFrom, DateTo) VALUES
(CONCAT(@u, 'shown'), 'b.jpg', 'http://promo', 1, NULL, NOW() + INTERVAL 1 DAY), (CONCAT(@u, 'bare'), NULL, NULL, 1, NOW() - INTERVAL 1 DAY, NULL),
(CONCAT(@u, 'hidden'), 'h.jpg', NULL, 0, NULL, NULL), (CONCAT(@u, 'past'), 'p.jpg', NULL, 1, NULL, NOW() - INTERVAL 1 DAY),
(CONCAT(@u, 'future'), 'f.jpg', NULL, 1, NOW() + INTERVAL 1 DAY, NULL)", ("@u", u));

            var mine = Mine("LoadBanners", new { }, u, "Name");

            Assert.Equal(new[] { u + "shown", u + "bare" }, mine.Select(x => (string)x["Name"]));
            Assert.Equal(new[] { "b.jpg", "http://promo" }, new[] { (string)mine[0]["imagen"], (string)mine[0]["URL"] });
            // A banner with no file or URL answers empty strings for both.
            Assert.Equal(new[] { "", "" }, new[] { (string)mine[1]["imagen"], (string)mine[1]["URL"] });
        }

        [Fact]
        public void UploadImage_writes_the_decoded_file_under_the_configured_folder()
        {
            string u = Db.Unique("im");
            byte[] bytes = { 137, 80, 78, 71, 1, 2, 3 };
            string image = Convert.ToBase64String(bytes);

            // For type 2 the extension comes from the name itself and "-2" is added before it.
            // Type C uses the given format and the plain name.
            Assert.True(Upload("2", u + ".png", "", image));
            Assert.True(Upload("C", u, ".gif", image));

            // The written file must hold exactly the decoded bytes, under the folder configured
            // for that type.
            Assert.Equal(bytes, File.ReadAllBytes(Setting("SiteGameImagePath") + u + "-2.png"));
            Assert.Equal(bytes, File.ReadAllBytes(Setting("SiteCategoryImagePath") + u + ".gif"));
        }

        [Fact]
        public void UploadImage_refuses_names_that_are_not_plain_file_names_and_bad_base64()
        {
            string u = Db.Unique("bad");

            // Both uploads answer false, and no file may be left behind under the category folder.
            Assert.False(Upload("C", "../" + u, ".png", "AQID"));
            Assert.False(Upload("C", u, ".png", "no es base64!"));
            Assert.False(File.Exists(Setting("SiteCategoryImagePath") + u + ".png"));
        }

        [Fact]
        public void TEST_answers_without_error()
        {
            // Only a successful HTTP status is expected, not any particular body.
            Assert.True(Api.Send("TEST", new { }).IsSuccessStatusCode);
        }
    }
}
