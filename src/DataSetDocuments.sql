-- Schema of the document store: users, documents and the audit trail (MekmDB.MekmDt).
CREATE TABLE Users (
    UserID uniqueidentifier NOT NULL PRIMARY KEY,
    SessionID uniqueidentifier NULL,
    UserNr int NOT NULL,
    UserType tinyint NOT NULL,
    Firstname nvarchar(max) NULL,
    Lastname nvarchar(max) NULL,
    Crypted bit NOT NULL DEFAULT 0,
    Transponder bigint NOT NULL DEFAULT 0,
    key1 varbinary(max) NULL,
    key2 varbinary(max) NULL
);

CREATE TABLE Documents (
    DocumentID uniqueidentifier NOT NULL PRIMARY KEY,
    Name nvarchar(255) NOT NULL,
    Icon uniqueidentifier NOT NULL,
    Type nvarchar(50) NULL,
    Description nvarchar(max) NULL,
    ParentID uniqueidentifier NOT NULL,
    ParentType tinyint NOT NULL,
    Owner uniqueidentifier NOT NULL,
    Data varbinary(max) NULL,
    FileSize int NOT NULL,
    FileSizeCompressed int NOT NULL,
    Created datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    Deleted bit NOT NULL DEFAULT 0,
    DeletedBy uniqueidentifier NULL
);

CREATE TABLE Trace (
    StepID uniqueidentifier NOT NULL,
    UserID uniqueidentifier NOT NULL,
    TraceAction tinyint NOT NULL,
    TraceTable tinyint NOT NULL,
    Field nvarchar(100) NOT NULL,
    ElementID uniqueidentifier NOT NULL,
    ParentID uniqueidentifier NOT NULL,
    OldValue nvarchar(max) NULL,
    NewValue nvarchar(max) NULL,
    Created datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);
