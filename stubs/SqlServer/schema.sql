-- Schema and seed data of the SQL Server stand-in: the tables of the POS database that the
-- programs read and write, and the server's logins and files. {MACHINE_NAME} is this machine.

CREATE TABLE employs (Id INTEGER PRIMARY KEY, [Alias] TEXT COLLATE NOCASE, [Password] TEXT, SecurityLevel INTEGER, [Active] BIT);
CREATE TABLE SecurityDescriptor (ID INTEGER PRIMARY KEY, Description TEXT);
-- A row denies the security item (SecurityId) to the security level (ItemId).
CREATE TABLE SecurityAccess (ItemId INTEGER, SecurityId INTEGER);
CREATE TABLE Terminals (TerminalName TEXT COLLATE NOCASE, NetName TEXT COLLATE NOCASE, [Active] BIT);
CREATE TABLE SystemSettings (Id INTEGER, [Key] TEXT COLLATE NOCASE, [Value] TEXT);
CREATE TABLE CommunicationProcess (ProcessName TEXT COLLATE NOCASE, IsActive BIT);
CREATE TABLE sysfiles (filename TEXT);
CREATE TABLE syslogins (loginname TEXT COLLATE NOCASE PRIMARY KEY, password TEXT, sysadmin INTEGER DEFAULT 0);
CREATE VIEW information_schema_tables AS SELECT name COLLATE NOCASE AS Table_Name FROM sqlite_master WHERE type = 'table';

INSERT INTO syslogins VALUES ('sa', 'StandIn#2026', 1);
INSERT INTO sysfiles VALUES ('/var/opt/pos/Data/POS.mdf');

INSERT INTO SecurityDescriptor VALUES (10005, 'Security On/Off');
INSERT INTO SecurityDescriptor VALUES (10122, 'Can upgrade');
INSERT INTO SecurityAccess VALUES (2, 10122);

-- Manager (PIN 1234) may upgrade; Cashier (PIN 5678) may not; Former has left.
INSERT INTO employs VALUES (1, 'Manager', '1234', 1, 1);
INSERT INTO employs VALUES (2, 'Cashier', '5678', 2, 1);
INSERT INTO employs VALUES (3, 'Former', '4321', 1, 0);

-- This machine's row is named by its name, as the server matches a report from the database machine.
INSERT INTO Terminals VALUES ('{MACHINE_NAME}', '{MACHINE_NAME}', 1);
INSERT INTO Terminals VALUES ('Terminal 2', 'TILL2', 1);
INSERT INTO Terminals VALUES ('Terminal 3', 'TILL3', 0);

INSERT INTO CommunicationProcess VALUES ('DataAgent', 0);
INSERT INTO CommunicationProcess VALUES ('AuditTrail', 1);

INSERT INTO SystemSettings VALUES (3, '3', 'ON');
INSERT INTO SystemSettings VALUES (17, '17', 'Audit Trail Off');
INSERT INTO SystemSettings VALUES (101, 'LicenseServer.SerialNumber', '123456789012');
INSERT INTO SystemSettings VALUES (102, 'LicenseServer.ChallengeCode', '1234567890123');
INSERT INTO SystemSettings VALUES (103, 'General.IxdeviaDomain', 'vendor.example');
INSERT INTO SystemSettings VALUES (104, 'OnlinePatch.UpgradeMaster', '{MACHINE_NAME}');
INSERT INTO SystemSettings VALUES (105, 'OnlinePatch.LastServerHeartbeatTime', '12/18/2026 09:00:00');
INSERT INTO SystemSettings VALUES (106, 'CommunicationProcess.DataAgent', 'False');
INSERT INTO SystemSettings VALUES (107, 'CommunicationServer.HeartbeatTimeStamp', '12/18/2026 09:00:00');
INSERT INTO SystemSettings VALUES (108, 'CommunicationServer.HeartbeatTimeSeconds', '60');
INSERT INTO SystemSettings VALUES (109, 'CommunicationServer.HostAddress', '{MACHINE_NAME}');
