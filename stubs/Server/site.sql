-- Stand-in for the access-control server's database: the SQL tables the library reads plus the WMI classes of
-- ROOT\OnGuard (tables, or views over the same rows), with a small sample site. Datetimes are UTC text
-- 'yyyy-MM-dd HH:mm:ss.fff'. WMICLASS lists each WMI class: key properties (path order), Boolean properties and
-- instance methods.
PRAGMA journal_mode = WAL;

CREATE TABLE WMICLASS (NAME nvarchar(64) PRIMARY KEY, KEYS nvarchar(128), BOOLS nvarchar(128), METHODS nvarchar(128));

-- Hardware
CREATE TABLE PANELTYPE (PANELTYPEID int PRIMARY KEY, NAME nvarchar(64));
CREATE TABLE ACCESSPANE (PANELID smallint PRIMARY KEY, PANELTYPE int, NAME nvarchar(64), WORKSTATION nvarchar(64),
  SEGMENTID int, ISONLINE bit, STATUS int);
CREATE TABLE READER (PANELID smallint, READERID smallint, READER_NUMBER int, READERDESC nvarchar(64), PORTNUM smallint,
  COMMADDR smallint, STRIKETIME smallint, OPENTIME int, ADA_STRIKETIME int, ADA_HELDTIME int, TIMEATT int,
  PAIRMASTER smallint, PAIRSLAVE smallint, CTRLTYPE smallint, OFFLNMODE smallint, ACCESSMODE smallint,
  STATUS int, MODE int, LASTOPEN datetime, PRIMARY KEY (PANELID, READERID));

CREATE VIEW Lnl_Panel AS SELECT a.PANELID AS ID, a.NAME AS Name, t.NAME AS PanelType, a.WORKSTATION AS WorkStation,
  a.SEGMENTID AS SegmentID, a.ISONLINE AS IsOnline, a.STATUS AS Status
  FROM ACCESSPANE a LEFT JOIN PANELTYPE t ON t.PANELTYPEID = a.PANELTYPE;
CREATE TRIGGER Lnl_Panel_Update INSTEAD OF UPDATE ON Lnl_Panel
  BEGIN UPDATE ACCESSPANE SET STATUS = new.Status WHERE PANELID = old.ID; END;
CREATE VIEW Lnl_Reader AS SELECT r.PANELID AS PanelID, r.READERID AS ReaderID, r.READERDESC AS Name,
  a.WORKSTATION AS HostName, r.TIMEATT AS TimeAttendanceType, r.STATUS AS Status, r.MODE AS Mode, r.LASTOPEN AS LastOpen
  FROM READER r LEFT JOIN ACCESSPANE a ON a.PANELID = r.PANELID;
CREATE TRIGGER Lnl_Reader_Update INSTEAD OF UPDATE ON Lnl_Reader
  BEGIN UPDATE READER SET STATUS = new.Status, MODE = new.Mode, LASTOPEN = new.LastOpen
  WHERE PANELID = old.PanelID AND READERID = old.ReaderID; END;

CREATE TABLE Lnl_ReaderInput1 (PanelID smallint, ReaderID smallint, Name nvarchar(64), Status int);
CREATE TABLE Lnl_ReaderInput2 (PanelID smallint, ReaderID smallint, Name nvarchar(64), Status int);
CREATE TABLE Lnl_ReaderOutput1 (PanelID smallint, ReaderID smallint, ID int, OutputID int, Duration int, Name nvarchar(64), Status int);
CREATE TABLE Lnl_ReaderOutput2 (PanelID smallint, ReaderID smallint, ID int, OutputID int, Duration int, Name nvarchar(64), Status int);
CREATE TABLE Lnl_AlarmPanel (PanelID smallint, ID int, Name nvarchar(64), ControlType int, Status int);
CREATE TABLE Lnl_AlarmInput (PanelID smallint, AlarmPanelID int, ID int, InputID int, Name nvarchar(64), Status int);
CREATE TABLE Lnl_AlarmOutput (PanelID smallint, AlarmPanelID int, ID int, OutputID int, Duration int, Name nvarchar(64), Status int);

-- Cardholders
CREATE TABLE EMP (ID int PRIMARY KEY, LASTNAME nvarchar(64), FIRSTNAME nvarchar(64), MIDNAME nvarchar(64), SSNO nvarchar(32),
  LASTCHANGED datetime, ALLOWEDVISITORS smallint);
CREATE TABLE UDFEMP (ID int PRIMARY KEY, DEPT nvarchar(64));
CREATE TABLE BADGETYP (ID int PRIMARY KEY, NAME nvarchar(64));
CREATE TABLE BADGE (ID bigint, BADGEKEY int PRIMARY KEY, EMPID int, STATUS int, TYPE int, ACTIVATE datetime, DEACTIVATE datetime,
  LASTCHANGED datetime, LASTPRINT datetime, PRINTS int, DEADBOLT_OVERRIDE smallint, DEST_EXEMPT smallint,
  EXTEND_STRIKE_HELD smallint, PASSAGE_MODE smallint);
CREATE TABLE MMOBJS (EMPID int, OBJECT int, TYPE int, LNL_BLOB blob, PRIMARY KEY (EMPID, OBJECT, TYPE));

CREATE VIEW Lnl_Cardholder AS SELECT ID, FIRSTNAME AS FirstName, LASTNAME AS LastName, MIDNAME AS MidName, SSNO,
  LASTCHANGED AS LastChanged, ALLOWEDVISITORS AS AllowedVisitors FROM EMP;
CREATE VIEW Lnl_Badge AS SELECT BADGEKEY, ID AS Id, EMPID AS PersonID, TYPE AS Type, STATUS AS Status, ACTIVATE AS Activate,
  DEACTIVATE AS Deactivate, LASTCHANGED AS LastChanged, LASTPRINT AS LastPrint, PRINTS AS Prints,
  DEADBOLT_OVERRIDE AS Deadbolt_Override, DEST_EXEMPT AS Dest_Exempt, EXTEND_STRIKE_HELD AS Extend_Strike_Held,
  PASSAGE_MODE AS Passage_Mode FROM BADGE;
CREATE VIEW Lnl_MultimediaObject AS SELECT TYPE AS DataType, OBJECT AS ObjectType, EMPID AS PersonID, LNL_BLOB AS Data FROM MMOBJS;

-- Events and alarms
CREATE TABLE EVENTYPE (EVTYPEID smallint PRIMARY KEY, EVTDESCR nvarchar(64));
CREATE TABLE EVENT (EVTYPEID smallint, EVID smallint, EVENTID int, EVDESCR nvarchar(64), PRIMARY KEY (EVTYPEID, EVID));
CREATE TABLE EVTALMLINK (EVTYPEID smallint, EVID smallint, ALID int, PRIMARY KEY (EVTYPEID, EVID));
CREATE TABLE EVENTS (SERIALNUM int, MACHINE smallint, DEVID smallint, INPUTDEVID smallint, CARDNUM bigint,
  EVENT_TIME_UTC datetime, EVENTTYPE smallint NOT NULL, EVENTID smallint, PRIMARY KEY (MACHINE, SERIALNUM));
CREATE INDEX EVENTS_TIME ON EVENTS (EVENT_TIME_UTC);
CREATE TABLE ALARMACK (SERIALNUM int, PANELID smallint, ALARMID int, ALARMTIME datetime, ACKSTATUS int, ACKNOTES nvarchar(256),
  HOSTNAME nvarchar(64), ACKTIME datetime);
-- A panel's communications lost/restored event (system 76/77 on device 0) sets its status.
CREATE TRIGGER EVENTS_PanelComm AFTER INSERT ON EVENTS WHEN new.EVENTTYPE = 4 AND new.EVENTID IN (76, 77) AND new.DEVID = 0
  BEGIN UPDATE ACCESSPANE SET STATUS = (new.EVENTID = 77) WHERE PANELID = new.MACHINE; END;

INSERT INTO WMICLASS VALUES
  ('Lnl_Panel', 'ID', NULL, 'GetHardwareStatus,UpdateHardwareStatus'),
  ('Lnl_Reader', 'PanelID,ReaderID', NULL, 'GetHardwareStatus,GetMode,SetMode,OpenDoor'),
  ('Lnl_ReaderInput1', 'PanelID,ReaderID', NULL, 'GetHardwareStatus,Mask,Unmask'),
  ('Lnl_ReaderInput2', 'PanelID,ReaderID', NULL, 'GetHardwareStatus,Mask,Unmask'),
  ('Lnl_ReaderOutput1', 'PanelID,ReaderID', NULL, 'GetHardwareStatus,Activate,Deactivate,Pulse'),
  ('Lnl_ReaderOutput2', 'PanelID,ReaderID', NULL, 'GetHardwareStatus,Activate,Deactivate,Pulse'),
  ('Lnl_AlarmPanel', 'ID,PanelID', NULL, 'GetHardwareStatus'),
  ('Lnl_AlarmInput', 'AlarmPanelID,ID,PanelID', NULL, 'GetHardwareStatus,Mask,Unmask'),
  ('Lnl_AlarmOutput', 'AlarmPanelID,ID,PanelID', NULL, 'GetHardwareStatus,Activate,Deactivate,Pulse'),
  ('Lnl_Cardholder', 'ID', 'AllowedVisitors', NULL),
  ('Lnl_Badge', 'BADGEKEY', 'Deadbolt_Override,Extend_Strike_Held,Passage_Mode', NULL),
  ('Lnl_MultimediaObject', 'DataType,ObjectType,PersonID', NULL, NULL);

-- Sample site: panel 1; door A = readers 1 (in, 2 aux in/out) and 2 (out); door B = reader 3; I/O module 10.
-- Status: panel, readers and module 1 (online), inputs and outputs 0 (secure). Mode: 1 card only, 2 PIN or card.
INSERT INTO PANELTYPE VALUES (1, 'Controller');
INSERT INTO ACCESSPANE VALUES (1, 1, 'Panel 1', 'localhost', 0, 1, 1);
INSERT INTO READER VALUES
  (1, 1, 0, 'Door A In', 1, 0, 5, 30, 10, 60, 1, 1, 0, 114, 1, 1, 1, 1, NULL),
  (1, 2, 1, 'Door A Out', 1, 0, 5, 30, 10, 60, 2, 0, 1, 0, 1, 1, 1, 1, NULL),
  (1, 3, 0, 'Door B', 2, 1, 5, 30, 10, 60, 0, 0, 0, 0, 2, 2, 1, 2, NULL);
INSERT INTO Lnl_ReaderInput1 VALUES (1, 1, 'Door A Request Exit', 0);
INSERT INTO Lnl_ReaderInput2 VALUES (1, 1, 'Door A Contact', 0);
INSERT INTO Lnl_ReaderOutput1 VALUES (1, 1, 17, 17, 5, 'Door A Strike', 0);
INSERT INTO Lnl_ReaderOutput2 VALUES (1, 1, 18, 18, 5, 'Door A Buzzer', 0);
INSERT INTO Lnl_AlarmPanel VALUES (1, 10, 'IO Module 10', 0, 1);
INSERT INTO Lnl_AlarmInput VALUES (1, 10, 101, 1, 'IO 10 Input 1', 0);
INSERT INTO Lnl_AlarmOutput VALUES (1, 10, 201, 2, 5, 'IO 10 Output 1', 0);

-- Cardholders 1 and 2 have active badges 1001/1002, cardholder 3 an inactive one; cardholder 1 has a photo.
INSERT INTO EMP VALUES (1, 'Smith', 'Alice', 'M', '1001', '2024-01-01 08:00:00.000', 1),
  (2, 'Jones', 'Bob', NULL, '1002', '2024-01-01 08:00:00.000', 0),
  (3, 'White', 'Carol', NULL, '1003', '2024-01-01 08:00:00.000', 0);
INSERT INTO UDFEMP VALUES (1, 'Security'), (2, 'Facilities');
INSERT INTO BADGETYP VALUES (1, 'Employee'), (2, 'Visitor');
INSERT INTO BADGE VALUES
  (1001, 1, 1, 1, 1, '2024-01-01 00:00:00.000', '2034-01-01 00:00:00.000', '2024-01-01 08:00:00.000', NULL, 0, 0, 0, 1, 0),
  (1002, 2, 2, 1, 1, '2024-01-01 00:00:00.000', '2034-01-01 00:00:00.000', '2024-01-01 08:00:00.000', NULL, 0, 0, 0, 0, 0),
  (1003, 3, 3, 0, 2, '2024-01-01 00:00:00.000', '2024-02-01 00:00:00.000', '2024-01-01 08:00:00.000', NULL, 0, 0, 0, 0, 0);
INSERT INTO MMOBJS VALUES (1, 1, 0, x'FFD8FFDB00430001010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101010101FFC0000B080001000101011100FFC40014000100000000000000000000000000000000FFC40014100100000000000000000000000000000000FFDA0008010100003F003FFFD9');

-- Event categories and types (EVENTID = 1000 * type + subtype); alarm 1 is linked to door forced open.
INSERT INTO EVENTYPE VALUES (0, 'Access Granted'), (1, 'Access Denied'), (4, 'System'), (19, 'Trouble');
INSERT INTO EVENT VALUES (0, 0, 0, 'Granted Access'), (1, 0, 1000, 'Invalid Badge'),
  (4, 1, 4001, 'Alarm Canceled'), (4, 2, 4002, 'Alarm Active'), (4, 8, 4008, 'Door Forced Open'),
  (4, 9, 4009, 'Door Forced Open Canceled'), (4, 10, 4010, 'Door Held Open'), (4, 18, 4018, 'Cabinet Tamper'),
  (4, 19, 4019, 'Cabinet Tamper Canceled'), (4, 20, 4020, 'Power Failure'), (4, 21, 4021, 'Power Failure Canceled'),
  (4, 45, 4045, 'Download Firmware'), (4, 53, 4053, 'Relay Contact Activated'), (4, 54, 4054, 'Relay Contact Deactivated'),
  (4, 76, 4076, 'Communications Lost'), (4, 77, 4077, 'Communications Restored'), (4, 208, 4208, 'Input Masked'),
  (4, 209, 4209, 'Input Unmasked'), (4, 216, 4216, 'Options Mismatch'), (4, 473, 4473, 'Door Unlocked'),
  (4, 554, 4554, 'Door Open'), (4, 555, 4555, 'Door Closed'), (19, 35, 19035, 'Door Locked');
INSERT INTO EVTALMLINK VALUES (4, 8, 1);
