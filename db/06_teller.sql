-- The teller (GST.Core.Teller): currencies, kinds of value, values, the values and means of payment
-- of each operation, teller users, teller movements and their items, the business day; the charges
-- a client owes; the device a deposit was asked from
-- (LandeTixController.MercadoPagoCheckout.cs, .MercadoPagoNotificationNew.cs, .MercadoPagoPreference.cs,
-- .MercadoPagoPreferenceNew.cs).

CREATE TABLE Currency (IdCurrency SMALLINT PRIMARY KEY, Name VARCHAR(50) NOT NULL, ShortName VARCHAR(10) NOT NULL, IsPrimary BIT NOT NULL DEFAULT 0);
CREATE TABLE TypeValue (IdTypeValue SMALLINT PRIMARY KEY, Name VARCHAR(50) NOT NULL);
-- A value the teller handles (cash, electronic money, the clients' accounts, taxes withheld).
CREATE TABLE TellerValue (
  IdValue INT PRIMARY KEY,
  IdCurrency SMALLINT NOT NULL,
  IdTypeValue SMALLINT NOT NULL,
  Name VARCHAR(100) NOT NULL,
  Denomination DECIMAL(18,2) NOT NULL DEFAULT 1
);

-- The values an operation moves, in Position order, and the way each goes (1 in, -1 out).
CREATE TABLE TypeOperationValue (IdOperation SMALLINT NOT NULL, Position SMALLINT NOT NULL, IdValue INT NOT NULL, Sign SMALLINT NOT NULL,
  PRIMARY KEY (IdOperation, Position));
-- The means of payment an operation takes, and the value each brings in (none: the operation's first).
CREATE TABLE TypeOperationMeans (IdOperation SMALLINT NOT NULL, IdMeans INT NOT NULL, Name VARCHAR(50) NOT NULL, IdValue INT NULL,
  PRIMARY KEY (IdOperation, IdMeans));

CREATE TABLE TellerUser (UserName VARCHAR(50) PRIMARY KEY, IdPointSale INT NOT NULL);

-- Status: 1 opened, 2 approved, 3 cancelled (GST.Core.Teller.enStatus); Sign 1 or -1.
CREATE TABLE MvtTeller (
  NoMvtTeller INT AUTO_INCREMENT PRIMARY KEY,
  IdTeller INT NOT NULL,
  NoTurn INT NOT NULL,
  IdOperation SMALLINT NOT NULL,
  IdPointSale INT NOT NULL,
  IdMeans INT NOT NULL,
  UserName VARCHAR(50) NOT NULL,
  DateApplication DATE NOT NULL,
  Amount DECIMAL(18,2) NOT NULL,
  Sign SMALLINT NOT NULL,
  Status SMALLINT NOT NULL,
  Obs TEXT NULL,
  TSMvt DATETIME NOT NULL,
  DateUpdate DATETIME NULL
);

CREATE TABLE MvtTellerItem (
  IdItem INT AUTO_INCREMENT PRIMARY KEY,
  NoMvtTeller INT NOT NULL,
  IdCurrency SMALLINT NOT NULL,
  IdValue INT NOT NULL,
  IdTypeValue SMALLINT NOT NULL,
  Amount DECIMAL(18,2) NOT NULL,
  Sign SMALLINT NOT NULL,
  Quantity INT NOT NULL,
  ValidateInventory BIT NOT NULL DEFAULT 0,
  KEY IX_MvtTellerItem_Mvt (NoMvtTeller)
);

-- The business day of the teller; NULL: the current date.
CREATE TABLE Teller_CasinoConfigSiac (IdCasino SMALLINT PRIMARY KEY, DateApplication DATE NULL);

-- What a client owes (e.g. a load given on credit); it is unpaid while AmountPaid < Amount.
CREATE TABLE ClientCharge (
  IdCharge INT AUTO_INCREMENT PRIMARY KEY,
  IdClient BIGINT NOT NULL,
  Amount DECIMAL(18,2) NOT NULL,
  AmountPaid DECIMAL(18,2) NOT NULL DEFAULT 0,
  DateCharge DATETIME NOT NULL,
  DueDate DATETIME NULL,
  KEY IX_ClientCharge_Client (IdClient)
);

CREATE TABLE MvtGameDevice (NoMvtGame INT PRIMARY KEY, Device VARCHAR(100) NOT NULL, IP VARCHAR(50) NULL);

INSERT INTO Currency (IdCurrency, Name, ShortName, IsPrimary) VALUES (1, 'Peso argentino', 'ARS', 1), (2, 'Dólar estadounidense', 'USD', 0);
INSERT INTO TypeValue (IdTypeValue, Name) VALUES (1, 'Efectivo'), (2, 'Dinero electrónico'), (3, 'Cuenta de cliente'), (4, 'Retención');
INSERT INTO TellerValue (IdValue, IdCurrency, IdTypeValue, Name, Denomination) VALUES
(1, 1, 1, 'Pesos', 1), (2, 1, 2, 'Mercado Pago', 1), (3, 1, 3, 'Saldo de cuenta online', 1), (4, 1, 4, 'Retención impositiva', 1),
(5, 2, 1, 'Dólares', 1);
-- A deposit through MercadoPago: its money comes in, the client's account goes out.
INSERT INTO TypeOperationValue (IdOperation, Position, IdValue, Sign) VALUES (1010, 0, 2, 1), (1010, 1, 3, -1);
INSERT INTO TypeOperationMeans (IdOperation, IdMeans, Name, IdValue) VALUES (1010, 1, 'Mercado Pago', 2);
INSERT INTO TellerUser (UserName, IdPointSale) VALUES ('WEB', 1);
INSERT INTO Teller_CasinoConfigSiac (IdCasino, DateApplication) VALUES (1, NULL);
