-- Stand-in for the maker's location database, which can't be had: the tables of
-- LocationSpecies.hbm.xml with a few sample locations. Loaded anew by stubs/start.
CREATE DATABASE IF NOT EXISTS location_species;
USE location_species;

DROP TABLE IF EXISTS LocationRelation, Location, TimeZone, Ozone, StateLat, Albedo, AlbedoStation, _DatabaseRegistry;

CREATE TABLE _DatabaseRegistry (RegistryId INT PRIMARY KEY, Value VARCHAR(50));
CREATE TABLE TimeZone (TimeZoneId INT PRIMARY KEY, UTCOffset DOUBLE NOT NULL);
CREATE TABLE StateLat (StateLatId INT PRIMARY KEY);
CREATE TABLE Ozone (StateLatId INT NOT NULL, Month INT NOT NULL, Ozone DOUBLE NOT NULL, PRIMARY KEY (StateLatId, Month));
CREATE TABLE AlbedoStation (AlbedoStationId INT PRIMARY KEY, CoefficientA DOUBLE NOT NULL, CoefficientC DOUBLE NOT NULL,
  CoefficientPhi DOUBLE NOT NULL);
CREATE TABLE Albedo (AlbedoStationId INT NOT NULL, Month INT NOT NULL, Albedo DOUBLE NOT NULL, PRIMARY KEY (AlbedoStationId, Month));
CREATE TABLE Location (LocationId INT PRIMARY KEY, Name VARCHAR(100) NOT NULL, LocationType INT NOT NULL,
  Latitude DOUBLE NOT NULL, Longitude DOUBLE NOT NULL, Elevation DOUBLE NOT NULL,
  LeafOnDays INT NOT NULL DEFAULT 0, LeafOffDays INT NOT NULL DEFAULT 0,
  TimeZoneId INT NULL, StateLatId INT NULL, AlbedoStationId INT NULL);
CREATE TABLE LocationRelation (RelationId INT PRIMARY KEY, LocationId INT NOT NULL, ParentId INT NOT NULL, Code VARCHAR(20) NULL);

-- Row 4 is the data version; its major part must equal the LocationSpecies assembly's.
INSERT INTO _DatabaseRegistry VALUES (4, '1.0');
INSERT INTO TimeZone VALUES (1, -5), (2, 10);
INSERT INTO StateLat VALUES (1), (2);
INSERT INTO Ozone VALUES (1, 1, 0.0361), (1, 2, 0.0385), (1, 3, 0.0412), (1, 4, 0.0448), (1, 5, 0.0463), (1, 6, 0.0471),
  (1, 7, 0.0465), (1, 8, 0.0441), (1, 9, 0.0398), (1, 10, 0.0352), (1, 11, 0.0331), (1, 12, 0.0340),
  (2, 1, 0.0280), (2, 7, 0.0250);
INSERT INTO AlbedoStation VALUES (1, 0.15, 0.02, 0.5);
INSERT INTO Albedo VALUES (1, 1, 0.31), (1, 2, 0.29), (1, 3, 0.22), (1, 4, 0.16), (1, 5, 0.15), (1, 6, 0.15),
  (1, 7, 0.15), (1, 8, 0.15), (1, 9, 0.15), (1, 10, 0.16), (1, 11, 0.19), (1, 12, 0.27);

-- LocationType: 0 Nation, 1 State, 2 County, 3 Place, 4 Park, 5 Reservation.
-- The time zone sits on the county and the ozone table on the state, above the places.
INSERT INTO Location VALUES
  (1, 'United States of America', 0, 39.83, -98.58, 0, 0, 0, NULL, NULL, NULL),
  (2, 'New York', 1, 42.92, -75.60, 0, 0, 0, NULL, 1, NULL),
  (3, 'Onondaga', 2, 43.01, -76.20, 0, 0, 0, 1, NULL, NULL),
  (4, 'Syracuse', 3, 43.0481, -76.1474, 121, 130, 290, NULL, NULL, 1),
  (5, 'Syracuse', 4, 43.0440, -76.1300, 130, 120, 295, NULL, NULL, 1),
  (6, 'Liverpool', 3, 43.1062, -76.2177, 116, 0, 0, NULL, NULL, 1),
  (7, 'Australia', 0, -25.27, 133.78, 0, 0, 0, 2, NULL, NULL),
  (8, 'Victoria', 1, -37.47, 144.79, 0, 0, 0, NULL, 2, NULL),
  (9, 'Grampians', 4, -37.21, 142.40, 400, 280, 120, NULL, NULL, 1);
INSERT INTO LocationRelation VALUES
  (1, 2, 1, '36'), (2, 3, 2, '36067'), (3, 4, 3, '3673000'), (4, 5, 3, '3673001'), (5, 6, 3, '3643335'),
  (6, 8, 7, '2'), (7, 9, 8, '2001');
