-- The SMS lists that SendSms reads, on the job's SQL Server database.
CREATE TABLE ListeSMS (IDLista INT NOT NULL, Numero NVARCHAR(20) NOT NULL);
