-- The settings of application 14 (GST.Core.CasinoOnline.Configure) and the rows every client needs.
INSERT INTO AplicationParameter (IdAplication, Name, Value) VALUES
(14, 'ActivationMessage', 'Gracias por registrarse. Su código de activación es:'),
(14, 'EvolutionUrl', 'http://127.0.0.1:8080/live/'),
(14, 'HourMaxCancelPay', '48'),
(14, 'IdCasino', '1'),
(14, 'InitialClientStatus', 'I'),
(14, 'Limit', '500000'),
(14, 'LoguinAttemp', '3'),
(14, 'MPCallBack', 'http://127.0.0.1:8080/api/LandeTix/MPWebHook'),
(14, 'MPCheckoutproAccessToken', 'TEST-CHECKOUTPRO-TOKEN'),
(14, 'MPCheckoutproAccessTokenNew', 'TEST-CHECKOUTPRO-TOKEN-NEW'),
(14, 'MPCheckoutproBackUrlBase', 'http://127.0.0.1:8080'),
(14, 'MPCheckoutproBackUrlBaseNew', 'http://127.0.0.1:8080'),
(14, 'MPCheckoutproEmailTo', 'pagos@casino.local'),
(14, 'MPCheckoutproName', 'CasinoOL'),
(14, 'MPCheckoutproNotificationUrlBase', 'http://127.0.0.1:8080'),
(14, 'MPCheckoutproPayChicoLimit', '100000'),
(14, 'MPCheckoutproPayChicoPermit', '1'),
(14, 'MPClientId', 'TEST-CLIENT-ID'),
(14, 'MPClientSecret', 'TEST-CLIENT-SECRET'),
(14, 'MPDescription', 'Deposito CasinoOL'),
(14, 'MPStatementDescriptor', 'CASINOOL'),
(14, 'MPExternalReference', 'CasinoOL'),
(14, 'MPToken', 'TEST-MP-TOKEN'),
(14, 'MercadoPagoPaymentsURL', 'http://127.0.0.1:8082/v1/payments/'),
(14, 'MinAmountPay', '100'),
(14, 'PrismaApikeyPublic', 'TEST-PRISMA-PUBLIC'),
(14, 'PrismaApikeyPrivate', 'TEST-PRISMA-PRIVATE'),
(14, 'PrismaUrl', 'http://127.0.0.1:8082/prisma'),
(14, 'ShowCountries', '12'),
(14, 'ShowState', '1|2'),
(14, 'ShowTown', '1|2|3'),
(14, 'SiteCategoryImagePath', '@RUN@/images/categories/'),
(14, 'SiteGameImagePath', '@RUN@/images/games/'),
(14, 'Terms', 'Acepto los Términos y Condiciones del sitio (versión 1)'),
(14, 'UserCreate', 'WEB');

INSERT INTO Users (UserName) VALUES ('WEB');
INSERT INTO Client_DocumentType (IdDocumentType, Name, ShortName) VALUES (1, 'Documento Nacional de Identidad', 'DNI'), (2, 'Pasaporte', 'PAS');
INSERT INTO Client_Country (IdCountry, Name, CountryDefault) VALUES (12, 'Argentina', 1), (13, 'Uruguay', 0);
INSERT INTO Client_State (IdState, IdCountry, Name) VALUES (1, 12, 'Buenos Aires'), (2, 12, 'Córdoba'), (3, 13, 'Montevideo');
INSERT INTO Client_Town (IdTown, IdState, Name) VALUES (1, 1, 'La Plata'), (2, 1, 'Mar del Plata'), (3, 2, 'Villa Carlos Paz'), (4, 3, 'Montevideo');
INSERT INTO Client_Level (IdLevel, Name) VALUES (1, 'Inicial');
INSERT INTO Client_CivilStatus (IdCivilStatus, Name) VALUES (1, 'Soltero/a'), (2, 'Casado/a');
INSERT INTO Client_Ocupation (IdOcupation, Name) VALUES (1, 'Sin especificar');
