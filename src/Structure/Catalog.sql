-- Schema of a luminaire catalog as Structure.DBA reads it (SQLite).
-- Sizes are in metres, flux in lm, loads and power in W. Flags are 0 or 1.

-- Status values of the catalog; DBStructure is its structure version.
CREATE TABLE DatabaseStatus (Name TEXT PRIMARY KEY, Value TEXT NOT NULL);
INSERT INTO DatabaseStatus (Name, Value) VALUES ('DBStructure', '2.5.0');

-- File contents, each stored once; several files may share one content.
CREATE TABLE FileContents (ID INTEGER PRIMARY KEY, Content BLOB NOT NULL);
CREATE TABLE Files (ID INTEGER PRIMARY KEY, FileName TEXT NOT NULL,
  ContentID INTEGER NOT NULL REFERENCES FileContents(ID));

-- Language-dependent texts: one row per text and language; language 0 is the default.
CREATE TABLE Texts (ID INTEGER NOT NULL, LanguageID INTEGER NOT NULL, Content TEXT,
  PRIMARY KEY (ID, LanguageID));

-- Articles (luminaires). DialuxMountingType 4 or 64 is a wall mounting; M4DFileID an optional 3D model.
CREATE TABLE Articles (ID INTEGER PRIMARY KEY, InternalIdentifier TEXT NOT NULL, Manufacturer TEXT,
  NameTextID INTEGER, NumberTextID INTEGER, DescriptionTextID INTEGER,
  DialuxMountingType INTEGER NOT NULL DEFAULT 1, M4DFileID INTEGER REFERENCES Files(ID));

-- Data items (parts) of an article: case shape and sizes, optional M3D model.
CREATE TABLE DataItems (ID INTEGER PRIMARY KEY, ArticleID INTEGER NOT NULL REFERENCES Articles(ID),
  Shape3D INTEGER NOT NULL DEFAULT 1, SizeX REAL NOT NULL DEFAULT 0, SizeY REAL NOT NULL DEFAULT 0,
  SizeZ REAL NOT NULL DEFAULT 0, M3DFileID INTEGER REFERENCES Files(ID));

-- Equipment (gear) and lamps; each may carry a photometry file of its own.
CREATE TABLE Equipments (ID INTEGER PRIMARY KEY, NoLamps INTEGER NOT NULL DEFAULT 1,
  TotalLoad REAL NOT NULL DEFAULT 0, PhotometryFileID INTEGER REFERENCES Files(ID),
  LampCanOverridePhotometry INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Lamps (ID INTEGER PRIMARY KEY, NameTextID INTEGER, ColorTextID INTEGER,
  Flux REAL NOT NULL DEFAULT 0, CorrectionFactor REAL NOT NULL DEFAULT 1,
  ColorIndex INTEGER NOT NULL DEFAULT 0, Power REAL NOT NULL DEFAULT 0,
  PhotometryFileID INTEGER REFERENCES Files(ID));

-- Modules: channels (an equipment with a lamp each) and photometric geometries (an LDC each).
CREATE TABLE Modules (ID INTEGER PRIMARY KEY);
CREATE TABLE Channels (ID INTEGER PRIMARY KEY, ModuleID INTEGER NOT NULL REFERENCES Modules(ID),
  EquipmentID INTEGER NOT NULL REFERENCES Equipments(ID), LampID INTEGER NOT NULL REFERENCES Lamps(ID));
CREATE TABLE PhotometricGeometries (ID INTEGER PRIMARY KEY, ModuleID INTEGER NOT NULL REFERENCES Modules(ID),
  LDCFileID INTEGER REFERENCES Files(ID));

-- Light-emitting objects of a data item: surface (Shape2D 1 is a rectangle; GeoShape2D 2 is round),
-- sizes, heights at C0/C90/C180/C270 and the photometry (LDC).
CREATE TABLE LEOs (ID INTEGER PRIMARY KEY, DataItemID INTEGER NOT NULL REFERENCES DataItems(ID),
  LDCFileID INTEGER REFERENCES Files(ID), OverrideModelGeometry INTEGER NOT NULL DEFAULT 0,
  LampCanOverridePhotometry INTEGER NOT NULL DEFAULT 0, Shape2D INTEGER NOT NULL DEFAULT 1,
  GeoShape2D INTEGER NOT NULL DEFAULT 1, SizeX REAL NOT NULL DEFAULT 0, SizeY REAL NOT NULL DEFAULT 0,
  SizeZ REAL NOT NULL DEFAULT 0, HeightC0 REAL NOT NULL DEFAULT 0, HeightC90 REAL NOT NULL DEFAULT 0,
  HeightC180 REAL NOT NULL DEFAULT 0, HeightC270 REAL NOT NULL DEFAULT 0);

-- Lamp data of a LEO: its standard one (IsOptional 0) and optional ones (IsOptional 1);
-- an equipment with a lamp, or an equipment with a module.
CREATE TABLE LampData (ID INTEGER PRIMARY KEY, LEOID INTEGER NOT NULL REFERENCES LEOs(ID),
  IsOptional INTEGER NOT NULL DEFAULT 0, EquipmentID INTEGER REFERENCES Equipments(ID),
  LampID INTEGER REFERENCES Lamps(ID), ModuleID INTEGER REFERENCES Modules(ID));
