-- Mail setup and templates, profiles, documents and points of sale of clients, gateway log.
CREATE TABLE MailSetup (
  MailDirection VARCHAR(100) NOT NULL,
  Host VARCHAR(100) NOT NULL,
  Port INT NOT NULL,
  UseCredentials BIT NOT NULL DEFAULT 0,
  UserCredentials VARCHAR(100),
  Password VARCHAR(100)
);

-- BodyHTML is stored URL-encoded; 1 is the password recovery mail, 2 the user name recovery mail.
CREATE TABLE Landetix_MailsBody (IdMail INT PRIMARY KEY, Description VARCHAR(100), BodyHTML TEXT);

CREATE TABLE Profiles (IdProfile INT PRIMARY KEY, Name VARCHAR(50), IsDefault BIT NOT NULL DEFAULT 0);
CREATE TABLE ClientProfiles (IdClient BIGINT NOT NULL, IdProfile INT NOT NULL, PRIMARY KEY (IdClient, IdProfile));

CREATE TABLE ClientDocuments (
  IdDocument INT AUTO_INCREMENT PRIMARY KEY,
  IdClient BIGINT NOT NULL,
  ContentType VARCHAR(50),
  Description VARCHAR(100),
  FileName VARCHAR(100),
  Status VARCHAR(20),
  UserName VARCHAR(50),
  Photo LONGBLOB,
  DateCreate DATETIME NOT NULL
);

CREATE TABLE ClientPointSale (IdClient BIGINT PRIMARY KEY, IdPointSale INT NOT NULL, DateAssign DATETIME NOT NULL);

CREATE TABLE GatewayLog (IdLog INT AUTO_INCREMENT PRIMARY KEY, Source VARCHAR(20), Message TEXT, DateLog DATETIME NOT NULL);

INSERT INTO MailSetup (MailDirection, Host, Port, UseCredentials) VALUES ('casino@casino.local', '127.0.0.1', 2525, 0);
INSERT INTO Landetix_MailsBody (IdMail, Description, BodyHTML) VALUES
(1, 'Recuperacion de Contraseña', '%3Cp%3EHola+%25Name%25+%25LastName%25%3A%3C%2Fp%3E%3Cp%3ESu+usuario+es+%3Cb%3E%25Username%25%3C%2Fb%3E+y+su+nueva+contrase%C3%B1a+es+%3Cb%3E%25Password%25%3C%2Fb%3E.%3C%2Fp%3E'),
(2, 'Recuperacion de Usuario', '%3Cp%3EHola+%25Name%25+%25LastName%25%3A%3C%2Fp%3E%3Cp%3ESu+usuario+es+%3Cb%3E%25Username%25%3C%2Fb%3E.%3C%2Fp%3E');
INSERT INTO Profiles (IdProfile, Name, IsDefault) VALUES (1, 'Jugador Web', 1), (2, 'Promociones', 1), (3, 'VIP', 0);
