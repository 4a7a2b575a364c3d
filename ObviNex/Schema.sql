-- Schema of the ObviNex.SQLite databases (ADConnectSyncAudit.sqlite and ADConnectSync.sqlite).
-- Embedded in ObviNex.dll as "ObviNex.Schema.sql" and run each time SQLite opens a database:
-- a new file gets every table, an existing one is left as it is.
-- Domain names and DNs compare without case, as AD does (the code looks them up lower-cased).

-- audit sessions of the UI and their actions (SessionStart, LogAction, SessionEnd, GetAuditLogs); times in UTC
CREATE TABLE IF NOT EXISTS SessionDetail (
    id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    username        TEXT,
    sessionStart    TEXT,
    sessionEnd      TEXT,
    instance        TEXT DEFAULT 'default'
);

CREATE TABLE IF NOT EXISTS SessionAction (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    SessionId       INTEGER,
    ActionTime      TEXT,
    Details         TEXT,
    depth           INTEGER DEFAULT 1
);

-- process log of HCdirSyncProc (LogProc, LogProcSent, LogProcRecvd)
CREATE TABLE IF NOT EXISTS ProcessDetail (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    instance        TEXT DEFAULT 'default',
    action          TEXT DEFAULT ''
);

CREATE TABLE IF NOT EXISTS ProcessSentParams (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    ProcessId       INTEGER,
    ParamSent       TEXT,
    depth           INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ProcessRecvdParams (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    SessionId       INTEGER,
    ProcessId       INTEGER,
    ParamRecvd      TEXT,
    depth           INTEGER DEFAULT 1
);

-- sync iterations and their actions (LogIterationStart, LogIterationEnd, LogIterationActionDetails)
CREATE TABLE IF NOT EXISTS IterationDetail (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    instance                TEXT,
    StartTime               TEXT,
    EndTime                 TEXT DEFAULT '',
    MemoryBeforExecution    TEXT DEFAULT '',
    MemoryAfterExecution    TEXT DEFAULT '',
    NPMemoryBeforExecution  TEXT DEFAULT '',
    NPMemoryAfterExecution  TEXT DEFAULT '',
    TotalObjectsProcessed   TEXT DEFAULT ''
);

CREATE TABLE IF NOT EXISTS IterationActions (
    Id                      INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    IterationId             INTEGER,
    ActionName              TEXT,
    SourceOU                TEXT,
    ExecutionStartTime      TEXT,
    ExecutionEndTime        TEXT DEFAULT '',
    MemoryBeforExecution    TEXT DEFAULT '',
    MemoryAfterExecution    TEXT DEFAULT '',
    NPMemoryBeforExecution  TEXT DEFAULT '',
    NPMemoryAfterExecution  TEXT DEFAULT '',
    TotalObjectsProcessed   TEXT DEFAULT ''
);

-- linked users of the member-server mode: account name -> linked GUID (SetLinkedUserGUID, GetLinkedUserGUID, GetLinkedUser, DeleteLinkedUser)
CREATE TABLE IF NOT EXISTS ExecComboMap (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    instance            TEXT,
    sAMAccountName      TEXT,
    uc_sAMAccountName   TEXT,
    accountTypeCloud    INTEGER DEFAULT 0
);

-- stored passwords of the member-server mode (CreateInstance, SetEncryptedPassword, GetEncryptedPassword)
CREATE TABLE IF NOT EXISTS ExecInstance (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    instance        TEXT,
    user            TEXT,
    pwdEnc          TEXT,
    changed         TEXT
);

-- domain and root tables of the UI; Id must stay the first column (CheckLocalDomain reads "select *" as a scalar)
CREATE TABLE IF NOT EXISTS ExecDomainMap (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    localDomain         TEXT COLLATE NOCASE,
    localRoot           TEXT COLLATE NOCASE,
    localAdmin          TEXT,
    localPassword       TEXT,
    useSgroup           INTEGER DEFAULT 0,
    sGroup              TEXT,
    cloudDomain         TEXT COLLATE NOCASE,
    cloudRoot           TEXT COLLATE NOCASE,
    cloudAdmin          TEXT,
    cloudPassword       TEXT,
    cloudSSL            INTEGER DEFAULT 0,
    autoObjectCreation  INTEGER DEFAULT 1,
    autoObjectDelete    INTEGER DEFAULT 0,
    createObjRegex      TEXT,
    autoAttribSync      INTEGER DEFAULT 1,
    autoPasswordSync    INTEGER DEFAULT 1,
    customUserOU        TEXT,
    customGroupOU       TEXT,
    customContactOU     TEXT,
    useCustomOUs        INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ExecDomainRoot (
    id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    refMapId        INTEGER,
    localRoot       TEXT COLLATE NOCASE
);

CREATE TABLE IF NOT EXISTS ExecRootMap (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    localRootId     INTEGER,
    cloudMapId      INTEGER,
    cloudRoot       TEXT COLLATE NOCASE,
    customUserOU    TEXT,
    customGroupOU   TEXT,
    customContactOU TEXT,
    useCustomOUs    INTEGER DEFAULT 0
);
