CREATE TABLE Licences (
    NoLicence int IDENTITY(1,1) PRIMARY KEY,
    LicenceKey nvarchar(50) NOT NULL,
    Valide bit NOT NULL DEFAULT 1
);
CREATE TABLE NewsUsage (
    NoRecherche int IDENTITY(1,1) PRIMARY KEY,
    Cle nvarchar(50) NULL,
    Code nvarchar(10) NULL,
    DteUsed datetime NOT NULL DEFAULT (GETDATE())
);
