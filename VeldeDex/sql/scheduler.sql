-- The settings database scheduler.db that SchedulerCommon reads (SQLite).
-- Type: 0 weekly (Week is a 0/1 mask, Sunday first), 1 repeating interval, 2 one-off after a delay.
-- Attivita: 0 program, 1 T-SQL, 2 SMS, 3 CSV by FTP/SFTP, 4 XML import/export, 5 CSV by mail.
CREATE TABLE MAIN (
    ID INTEGER PRIMARY KEY,
    Service INTEGER NOT NULL DEFAULT 1,
    Type INTEGER NOT NULL,
    Attivita INTEGER NOT NULL,
    Attivo INTEGER NOT NULL DEFAULT 1,
    Week TEXT NOT NULL DEFAULT '0000000',
    Ora INTEGER NOT NULL DEFAULT 0,
    Minuto INTEGER NOT NULL DEFAULT 0,
    Secondo INTEGER NOT NULL DEFAULT 0,
    Parametro TEXT,
    Parametro2 TEXT,
    Parametro3 TEXT,
    Parametro4 TEXT,
    Parametro5 TEXT,
    Parametro6 TEXT,
    Parametro7 TEXT,
    Parametro8 TEXT,
    Parametro9 TEXT,
    Parametro10 TEXT,
    Parametro11 TEXT,
    Parametro12 TEXT,
    Parametro13 TEXT,
    Parametro14 TEXT,
    Parametro15 TEXT,
    Parametro16 TEXT
);

-- A row here asks the running service to reload its tasks.
CREATE TABLE UPD (Status INTEGER);
