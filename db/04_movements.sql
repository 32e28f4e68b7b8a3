-- Movements of the client accounts and their account part, operations, taxes, client segmentation,
-- game sessions and sport bets, and the procedures that list them
-- (LandeTixController.WithdrawalCancelAndGameHistory.cs, .HistoriesAndAddressLists.cs).

-- Kinds of operation; Sign is the way the amount goes on the client's balance.
CREATE TABLE TypeOperation (IdOperation SMALLINT PRIMARY KEY, Name VARCHAR(100) NOT NULL, Sign SMALLINT NOT NULL);

-- MvtGame: Amount is positive, Balance the client's balance before the movement.
CREATE TABLE MvtGame (
  NoMvtGame INT AUTO_INCREMENT PRIMARY KEY,
  IdClient BIGINT NOT NULL,
  IdCasino SMALLINT NOT NULL DEFAULT 1,
  CasinoID VARCHAR(50) NOT NULL DEFAULT '',
  IdOperation SMALLINT NOT NULL,
  IdSession INT NOT NULL DEFAULT 0,
  IdMachine INT NULL,
  ProviderGameplayId VARCHAR(100) NOT NULL DEFAULT '',
  ProviderSessionId VARCHAR(100) NOT NULL DEFAULT '',
  ProviderTransaccionId VARCHAR(500) NOT NULL DEFAULT '',
  Amount DECIMAL(18,2) NOT NULL,
  Balance DECIMAL(18,2) NOT NULL DEFAULT 0,
  TSMvt DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY IX_MvtGame_Client (IdClient)
);

-- Status holds the number of MvtGameAccount.enStatus.
CREATE TABLE MvtGameAccount (
  NoMvtGame INT PRIMARY KEY,
  Provider VARCHAR(50) NOT NULL DEFAULT '',
  Status SMALLINT NOT NULL,
  DateTimeCancel DATETIME NULL,
  Obs TEXT NULL,
  NoMvtTeller INT NOT NULL DEFAULT 0,
  NroCard VARCHAR(30) NULL
);

CREATE TABLE MvtGameStatus (Status SMALLINT PRIMARY KEY, Name VARCHAR(50) NOT NULL);

-- Percentage in percent; the taxes of an operation are its rows.
CREATE TABLE Tax (
  IdTax SMALLINT AUTO_INCREMENT PRIMARY KEY,
  IdOperation SMALLINT NOT NULL,
  Name VARCHAR(100) NOT NULL,
  ShortName VARCHAR(20) NOT NULL,
  Percentage DECIMAL(9,4) NOT NULL,
  IdValue INT NOT NULL DEFAULT 4 -- the teller value the tax withheld is accounted in
);

-- Limits of a client (none without a row): withdrawals above MaxPayNoApproval wait for approval,
-- deposits above MaxSale are refused.
CREATE TABLE ClientSegmentation (
  IdClient BIGINT PRIMARY KEY,
  MaxPayNoApproval DECIMAL(18,2) NULL,
  MaxSale DECIMAL(18,2) NULL
);

-- A session of a client at a casino game, as the game provider reports it.
CREATE TABLE GameSession (
  IdSession INT AUTO_INCREMENT PRIMARY KEY,
  IdClient BIGINT NOT NULL,
  IdMachine INT NULL,
  Manufacturer VARCHAR(100) NOT NULL,
  GameName VARCHAR(100) NOT NULL,
  DateStart DATETIME NOT NULL,
  DateEnd DATETIME NULL,
  Bet DECIMAL(18,2) NULL,
  Pay DECIMAL(18,2) NULL,
  Games INT NULL,
  InitBalance DECIMAL(18,2) NULL,
  EndBalance DECIMAL(18,2) NULL,
  KEY IX_GameSession_Client (IdClient)
);

-- A sport bet of a client and its last state, as the sportsbook reports it
-- (LastStatus e.g. 'PlaceBet - Open', 'AwardWinnings - Won').
CREATE TABLE SportBet (
  IdBet INT AUTO_INCREMENT PRIMARY KEY,
  IdClient BIGINT NOT NULL,
  ProviderGameplayId VARCHAR(100) NOT NULL,
  BetName VARCHAR(200) NOT NULL,
  TSMvtBet DATETIME NOT NULL,
  LastMvt DATETIME NULL,
  LastStatus VARCHAR(50) NOT NULL,
  Bet DECIMAL(18,2) NULL,
  Pay DECIMAL(18,2) NULL,
  InitBalance DECIMAL(18,2) NULL,
  KEY IX_SportBet_Client (IdClient)
);

INSERT INTO TypeOperation (IdOperation, Name, Sign) VALUES
(1010, 'Depósito Mercado Pago', 1),
(1011, 'Compra online Mercado Pago', 1),
(1013, 'Depósito con tarjeta de débito', 1),
(1014, 'Depósito con tarjeta de crédito', 1),
(1040, 'Pago de juego fijo', 1),
(1060, 'Retiro', -1),
(1062, 'Devolución Mercado Pago', -1),
(1063, 'Devolución Prisma', -1);

INSERT INTO MvtGameStatus (Status, Name) VALUES
(1, 'Pendiente'), (2, 'Pendiente de aprobación'), (3, 'Aprobado'), (4, 'Cancelado'), (5, 'Error'),
(6, 'Devuelto a la tarjeta'), (7, 'En devolución');

-- Prizes of fixed-odds games pay the tax on prizes.
INSERT INTO Tax (IdOperation, Name, ShortName, Percentage) VALUES (1040, 'Impuesto a los premios', 'IMP', 31.0000);

DELIMITER //

-- The client's game sessions, newest first. Duracion is a time of day on 1900-01-01.
CREATE PROCEDURE LANDETIX_ClientMVt2(IN pIdClient BIGINT)
BEGIN
  SELECT DATE_FORMAT(s.DateStart, '%d/%m/%Y %H:%i:%s') AS FechaHora,
         CAST('1900-01-01' AS DATETIME) + INTERVAL TIMESTAMPDIFF(SECOND, s.DateStart, COALESCE(s.DateEnd, s.DateStart)) SECOND AS Duracion,
         s.Manufacturer AS Fabricante, s.GameName AS Juego, s.Bet AS Apuesta, s.Pay AS Pago, s.Games AS Partidas,
         s.InitBalance, s.EndBalance
  FROM GameSession s
  WHERE s.IdClient = pIdClient
  ORDER BY s.DateStart DESC, s.IdSession DESC;
END //

-- The client's account movements, newest first. A movement counts on the balance once settled;
-- money going out (withdrawals) counts from the request until it is cancelled.
CREATE PROCEDURE LANDETIX_ClientMVt(IN pIdClient BIGINT)
BEGIN
  SELECT DATE_FORMAT(m.TSMvt, '%d/%m/%Y %H:%i:%s') AS FechaHora, m.NoMvtGame, m.IdOperation,
         COALESCE(o.Name, CONCAT('Operación ', m.IdOperation)) AS Operation, COALESCE(st.Name, '') AS Status,
         m.Balance AS InitBalance,
         m.Balance + CASE WHEN a.Status IS NULL OR a.Status IN (3, 6) OR (COALESCE(o.Sign, 1) < 0 AND a.Status IN (1, 2))
                          THEN COALESCE(o.Sign, 1) * m.Amount ELSE 0 END AS EndBalance,
         m.Amount
  FROM MvtGame m
  LEFT JOIN TypeOperation o ON o.IdOperation = m.IdOperation
  LEFT JOIN MvtGameAccount a ON a.NoMvtGame = m.NoMvtGame
  LEFT JOIN MvtGameStatus st ON st.Status = a.Status
  WHERE m.IdClient = pIdClient
  ORDER BY m.NoMvtGame DESC;
END //

-- The client's sport bets placed between the two dates (each may be null), newest first.
CREATE PROCEDURE Report_LANDETIX_Sport_Mvt_Detail(IN pDateFrom DATETIME, IN pDateTo DATETIME, IN pIdClient BIGINT)
BEGIN
  SELECT b.ProviderGameplayId, DATE_FORMAT(b.TSMvtBet, '%d/%m/%Y %H:%i:%s') AS tsmvtBet,
         DATE_FORMAT(b.LastMvt, '%d/%m/%Y %H:%i:%s') AS LastMvt, b.LastStatus, b.BetName, b.Bet, b.Pay, b.InitBalance
  FROM SportBet b
  WHERE b.IdClient = pIdClient
    AND (pDateFrom IS NULL OR b.TSMvtBet >= pDateFrom)
    AND (pDateTo IS NULL OR b.TSMvtBet < pDateTo + INTERVAL 1 DAY)
  ORDER BY b.TSMvtBet DESC, b.IdBet DESC;
END //

DELIMITER ;
