-- Connector catalog: the content catalogs of a server, their users and their rights.
CREATE TABLE talmezoConnectionHistory (
    username TEXT NOT NULL DEFAULT '',
    machineName TEXT NOT NULL DEFAULT '',
    machineIP TEXT NOT NULL DEFAULT '',
    osVersion TEXT NOT NULL DEFAULT '',
    appVersion TEXT NOT NULL DEFAULT '',
    lastConnect DATETIME,
    lastCatalog TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talmezoDBList (
    dbID INTEGER PRIMARY KEY AUTOINCREMENT,
    dbCatalogName TEXT NOT NULL DEFAULT '',
    username TEXT NOT NULL DEFAULT '',
    password TEXT NOT NULL DEFAULT '',
    dbTitle TEXT NOT NULL DEFAULT '',
    dbDescription TEXT NOT NULL DEFAULT ''
);

CREATE TABLE talmezoDBUsers (
    userID INTEGER PRIMARY KEY AUTOINCREMENT,
    username TEXT NOT NULL DEFAULT '',
    superUser INTEGER NOT NULL DEFAULT 0
);

-- rights: 0 ReadWrite, 1 Administrator, 2 ReadOnly
CREATE TABLE talmezoDBUserRights (
    userID INTEGER NOT NULL,
    dbID INTEGER NOT NULL,
    rights INTEGER NOT NULL DEFAULT 0
);
