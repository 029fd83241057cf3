-- The maintenance database that BelvaNia's Maintenance opens next to BelvaNia.dll: the tables and columns it reads, and
-- its version (the parts map is read from 2.0.7.1 on); the units' rows are the maker's: only the parts at the end ship.
-- PELVEREXMaintenance.db is made from this file: sqlite3 PELVEREXMaintenance.db < PELVEREXMaintenance.sql
CREATE TABLE DatabaseVersion (VersionNumber TEXT);
INSERT INTO DatabaseVersion VALUES ('2.0.7.1');
CREATE TABLE Units (ID INTEGER PRIMARY KEY, SchemaID INTEGER);
CREATE TABLE Schemas (ID INTEGER PRIMARY KEY, Description TEXT, File TEXT, Image BLOB);
CREATE TABLE UnitParts (ID INTEGER PRIMARY KEY, UnitID INTEGER, Code TEXT, Class TEXT, Function TEXT, DefaultState TEXT);
CREATE TABLE UnitFRUs (ID INTEGER PRIMARY KEY, UnitID INTEGER, Code TEXT, Class TEXT);
CREATE TABLE FRUParts (FRUID INTEGER, PartID INTEGER, PRIMARY KEY (FRUID, PartID));
CREATE TABLE PartCoordinates (PartID INTEGER, SchemaID INTEGER, Coordinates TEXT);
CREATE TABLE PartsMap (UnitID INTEGER, Code TEXT, Kind TEXT, Position INTEGER);
CREATE TABLE ErrorCategories (UnitID INTEGER, Code TEXT, Description TEXT);
CREATE TABLE UnitErrorsHW (ID INTEGER PRIMARY KEY, UnitID INTEGER, Code TEXT, Message TEXT, Description TEXT);
CREATE TABLE UnitErrorsSP (ID INTEGER PRIMARY KEY, UnitID INTEGER, Code TEXT, Message TEXT, Recovery TEXT);
CREATE TABLE UnitErrorsBV (UnitID INTEGER, Code TEXT, Message TEXT);
CREATE TABLE RecoverySteps (ID INTEGER PRIMARY KEY, Code TEXT, Reason TEXT, "Check" TEXT, Action TEXT);
CREATE TABLE ErrorRecoverySteps (ErrorID INTEGER, StepID INTEGER);
CREATE TABLE ErrorHWParts (ErrorID INTEGER, PartID INTEGER);
CREATE TABLE UnitSettings (UnitID INTEGER, SettingName TEXT, SettingDescription TEXT);
CREATE TABLE PolymerSizes (CurrencyCode TEXT, PolymerSkipLength INTEGER);
-- The parts that the coin controllers look up by code and then need, in a FRU (GetPartInfo joins them): the CR100's motors
INSERT INTO UnitParts VALUES (1201, 12, 'ROTR', 'Motor', NULL, 'Off'), (1202, 12, 'SNGLB', 'Motor', NULL, 'Off'), (1203, 12, 'CONVB', 'Motor', NULL, 'Off'), (1204, 12, 'CRSL', 'Motor', NULL, 'Off');
INSERT INTO UnitFRUs VALUES (1200, 12, 'CR100', NULL);
INSERT INTO FRUParts VALUES (1200, 1201), (1200, 1202), (1200, 1203), (1200, 1204);
