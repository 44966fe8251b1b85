-- The tables that Back end reads and writes, as SQL Server runs them.
CREATE TABLE dbo.GrdFelde (
    GrdNummer NVARCHAR(50) NOT NULL PRIMARY KEY,
    GrdInhalt NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.ArchivDateiBlob (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    fkArchivFilesRevision INT NOT NULL,
    fkArchive INT NOT NULL,
    Datei VARBINARY(MAX) NOT NULL,
    DateiGuid UNIQUEIDENTIFIER NOT NULL,
    ErstelltVon NVARCHAR(100) NULL,
    ErstelltAm DATETIME NULL,
    CheckHash NVARCHAR(100) NULL,
    ServerTime DATETIME NOT NULL
);

CREATE TABLE dbo.UptimeTracking (
    Id INT NOT NULL PRIMARY KEY,
    UptimeCounter BIGINT NOT NULL
);
