-- Tables of the XML import and order export (ImportExportXML), on the job's SQL Server database.
CREATE TABLE Articoli (Codice NVARCHAR(50) NOT NULL PRIMARY KEY, Descrizione NVARCHAR(255), Prezzo DECIMAL(18,2));
CREATE TABLE Varianti (CodiceArticolo NVARCHAR(50) NOT NULL, Codice NVARCHAR(50) NOT NULL, Descrizione NVARCHAR(255));
CREATE TABLE DatiUlteriori (CodiceArticolo NVARCHAR(50) NOT NULL, IDGruppo INT NOT NULL, Nome NVARCHAR(100) NOT NULL, Valore NVARCHAR(255));
CREATE TABLE Ordini (ID INT NOT NULL PRIMARY KEY, Cliente NVARCHAR(255), Data NVARCHAR(19), Esportato BIT NOT NULL DEFAULT 0);
CREATE TABLE OrdiniRighe (IDOrdine INT NOT NULL, CodiceArticolo NVARCHAR(50) NOT NULL, Quantita INT NOT NULL, Prezzo DECIMAL(18,2));
