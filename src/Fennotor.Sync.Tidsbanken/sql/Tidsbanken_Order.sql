-- The integration's own table in the ERP's database t: one row per order that is synced to Tidsbanken.
CREATE TABLE Tidsbanken_Order (
    OrderRef int NOT NULL PRIMARY KEY,
    SyncActive int NULL,
    SyncStatus varchar(20) NULL,
    SyncDate datetime NULL,
    ActiveInTids smallint NULL
);
