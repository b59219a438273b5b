/*
 * Zaldevik database schema (T-SQL, SQL Server LocalDB).
 * Run once against an empty database to create the four tables DB.cs reads and writes;
 * then choose the database's .mdf file on the settings page.
 * The per-user columns "PartPurchase|<id>" of purchases and items are not created here:
 * the program adds them itself when a user is added (DB.ChangeUserID).
 */

CREATE TABLE [purchases] (
    [Id]         INT            IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [WhoPaid]    BIGINT         NOT NULL,
    [Dt]         DATETIME       NOT NULL,
    [Sum]        FLOAT          NOT NULL,
    [Name]       NVARCHAR (MAX) NOT NULL,
    [IsDepended] INT            NULL
);

CREATE TABLE [items] (
    [Id]         INT            IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [PurchaseId] INT            NOT NULL,
    [Quantity]   FLOAT          NOT NULL,
    [Name]       NVARCHAR (MAX) NOT NULL,
    [Price]      FLOAT          NOT NULL,
    [Sum]        FLOAT          NOT NULL,
    [Category]   INT            NULL
);

CREATE TABLE [Incomes] (
    [Id]      INT            IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [Who]     BIGINT         NOT NULL,
    [Sum]     FLOAT          NOT NULL,
    [Dt]      DATETIME       NOT NULL,
    [Comment] NVARCHAR (MAX) NULL
);

CREATE TABLE [historyoftransactions] (
    [id]   INT      IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [who]  BIGINT   NOT NULL,
    [sum]  FLOAT    NOT NULL,
    [dt]   DATETIME NOT NULL,
    [type] INT      NOT NULL
);
