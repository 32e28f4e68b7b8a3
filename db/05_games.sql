-- The game catalog (LandeTixController.Games.cs, .Catalog.cs): games and their images, categories (C),
-- features (F) and themes (T), clients' favourite games, the live tables of the live casino, and the banners.

-- Integrator is the game aggregator, Manufacturer the studio; IntegratorGameId[-SubIntegratorGameId]
-- is the game's id at the integrator.
CREATE TABLE LANDETIX_Games (
  IdMachine INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Manufacturer VARCHAR(100) NOT NULL DEFAULT '',
  Integrator VARCHAR(20) NOT NULL DEFAULT '',
  IntegratorGameId VARCHAR(100) NOT NULL DEFAULT '',
  SubIntegratorGameId VARCHAR(100) NULL,
  Description VARCHAR(500) NOT NULL DEFAULT ''
);

-- The images of a game, in OrderImage order; the first is the one the game lists show. The files are
-- named by the game and the position ("12-1.png"), see UploadImage.
CREATE TABLE LANDETIX_GamesImages (
  IdImage INT AUTO_INCREMENT PRIMARY KEY,
  IdMachine INT NOT NULL,
  ContentType VARCHAR(50) NOT NULL,
  OrderImage INT NOT NULL DEFAULT 0,
  KEY IX_GamesImages_Machine (IdMachine)
);

-- Type: C category, F feature, T theme. The image file is named by the id ("7.png").
CREATE TABLE LANDETIX_Categories (
  IdCategory INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  ShortName VARCHAR(30) NOT NULL,
  IsLiveGame BIT NOT NULL DEFAULT 0,
  Type CHAR(1) NOT NULL,
  ContentType VARCHAR(50) NULL,
  Visible BIT NOT NULL DEFAULT 1,
  OrderCategory INT NOT NULL DEFAULT 0
);

-- Only ids here: the controller reads it joined to LANDETIX_Categories with SELECT *.
CREATE TABLE LANDETIX_GameCategory (IdMachine INT NOT NULL, IdCategory INT NOT NULL, PRIMARY KEY (IdMachine, IdCategory));

CREATE TABLE LANDETIX_ClientFavorites (
  IdClient BIGINT NOT NULL,
  IdMachine INT NOT NULL,
  DateAdd DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (IdClient, IdMachine)
);

-- The tables open at the live casino provider (GST.Core.CasinoOnline.EvolutionTables); image is an
-- address, or a path relative to the EvolutionUrl setting.
CREATE TABLE LANDETIX_LiveTables (
  tableId VARCHAR(50) PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  gameTypeUnified VARCHAR(50) NOT NULL,
  gameProvider VARCHAR(50) NOT NULL DEFAULT 'evolution',
  image VARCHAR(300) NOT NULL DEFAULT '',
  features VARCHAR(200) NOT NULL DEFAULT '',
  betMin DECIMAL(18,2) NOT NULL DEFAULT 0,
  betMax DECIMAL(18,2) NOT NULL DEFAULT 0,
  Dealer VARCHAR(100) NULL,
  Players INT NOT NULL DEFAULT 0
);

-- A banner is shown while visible and inside its dates (either may be null).
CREATE TABLE LANDETIX_Advertising (
  IdAdvertising INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  FileName VARCHAR(200) NULL,
  URL VARCHAR(300) NULL,
  Visible BIT NOT NULL DEFAULT 1,
  DateFrom DATETIME NULL,
  DateTo DATETIME NULL,
  OrderAdvertising INT NOT NULL DEFAULT 0
);

INSERT INTO LANDETIX_LiveTables (tableId, name, gameTypeUnified, gameProvider, image, features, betMin, betMax, Dealer, Players) VALUES
('LightningTable01', 'Lightning Roulette', 'roulette', 'evolution', 'lightning-roulette.jpg', 'Multiplicadores', 20, 500000, 'Lucía', 154),
('BlackjackVip0001', 'Blackjack VIP A', 'blackjack', 'evolution', 'http://127.0.0.1:8080/live/img/blackjack-vip.jpg', 'Bet Behind', 1000, 2500000, 'Martín', 7),
('CrazyTime0000001', 'Crazy Time', 'moneywheel', 'evolution', 'crazy-time.jpg', 'Bonus', 10, 250000, NULL, 3120);

-- A game as the game lists show it: imagen is the game id and ContentType the type of its first
-- image (both null without images); Features the game's features.
CREATE VIEW LANDETIX_GameCard AS
SELECT g.IdMachine AS idmachine, g.Name, g.Manufacturer, g.Integrator, g.IntegratorGameId, g.SubIntegratorGameId, g.Description,
       CASE WHEN i.ContentType IS NULL THEN NULL ELSE CAST(g.IdMachine AS CHAR) END AS imagen, i.ContentType,
       (SELECT GROUP_CONCAT(f.Name ORDER BY f.OrderCategory, f.IdCategory SEPARATOR ', ')
          FROM LANDETIX_GameCategory gf JOIN LANDETIX_Categories f ON f.IdCategory = gf.IdCategory
         WHERE gf.IdMachine = g.IdMachine AND f.Type = 'F') AS Features
FROM LANDETIX_Games g
LEFT JOIN LANDETIX_GamesImages i ON i.IdImage = (SELECT i1.IdImage FROM LANDETIX_GamesImages i1 WHERE i1.IdMachine = g.IdMachine
                                                 ORDER BY i1.OrderImage, i1.IdImage LIMIT 1);

DELIMITER //

-- One game by its id (IdMachine, as text).
CREATE PROCEDURE LANDETIX_P_S_Games(IN pIdGame VARCHAR(50))
BEGIN
  SELECT g.IdMachine AS idmachine, g.Name, g.Manufacturer, g.Integrator, g.IntegratorGameId, g.SubIntegratorGameId, g.Description
  FROM LANDETIX_Games g
  WHERE CAST(g.IdMachine AS CHAR) = pIdGame;
END //

-- The images of one game, first to last.
CREATE PROCEDURE LANDETIX_P_S_GamesImages(IN pIdGame VARCHAR(50))
BEGIN
  SELECT i.IdImage, i.IdMachine, i.ContentType
  FROM LANDETIX_GamesImages i
  WHERE CAST(i.IdMachine AS CHAR) = pIdGame
  ORDER BY i.OrderImage, i.IdImage;
END //

-- The games of the category (by ShortName; empty = all) having the feature or theme (by ShortName;
-- empty = any), by name; Liked the client, when it is a favourite.
CREATE PROCEDURE LANDETIX_P_S_Landetix_RenderGames(IN pCategory VARCHAR(30), IN pFeatures VARCHAR(30), IN pIdClient BIGINT)
BEGIN
  SELECT v.*, fav.IdClient AS Liked
  FROM LANDETIX_GameCard v
  LEFT JOIN LANDETIX_ClientFavorites fav ON fav.IdMachine = v.idmachine AND fav.IdClient = pIdClient
  WHERE (pCategory = '' OR EXISTS (SELECT 1 FROM LANDETIX_GameCategory gc JOIN LANDETIX_Categories c ON c.IdCategory = gc.IdCategory
                                   WHERE gc.IdMachine = v.idmachine AND c.Type = 'C' AND c.ShortName = pCategory))
    AND (pFeatures = '' OR EXISTS (SELECT 1 FROM LANDETIX_GameCategory gc JOIN LANDETIX_Categories c ON c.IdCategory = gc.IdCategory
                                   WHERE gc.IdMachine = v.idmachine AND c.Type IN ('F', 'T') AND c.ShortName = pFeatures))
  ORDER BY v.Name, v.idmachine;
END //

-- The ten most played games: the most game sessions (GameSession) first.
CREATE PROCEDURE LANDETIX_P_S_Landetix_RenderGamesMorePlayed()
BEGIN
  SELECT v.*, p.Plays
  FROM (SELECT s.IdMachine, COUNT(*) AS Plays FROM GameSession s WHERE s.IdMachine IS NOT NULL GROUP BY s.IdMachine) p
  JOIN LANDETIX_GameCard v ON v.idmachine = p.IdMachine
  ORDER BY p.Plays DESC, v.idmachine
  LIMIT 10;
END //

-- The banners shown now, in order.
CREATE PROCEDURE LANDETIX_P_S_LANDETIX_AdvertisingShow()
BEGIN
  SELECT a.IdAdvertising, a.Name, a.FileName, a.URL
  FROM LANDETIX_Advertising a
  WHERE a.Visible = 1 AND (a.DateFrom IS NULL OR a.DateFrom <= NOW()) AND (a.DateTo IS NULL OR a.DateTo >= NOW())
  ORDER BY a.OrderAdvertising, a.IdAdvertising;
END //

DELIMITER ;
