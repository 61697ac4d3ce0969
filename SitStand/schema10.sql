CREATE TABLE Versions (
    Feature TEXT PRIMARY KEY NOT NULL,
    FeatureVersion TEXT NOT NULL
);
INSERT INTO Versions (Feature, FeatureVersion) VALUES ('Model', '1.0');

CREATE TABLE ActivityCategory (
    Id INTEGER PRIMARY KEY NOT NULL,
    Name TEXT NOT NULL
);
INSERT INTO ActivityCategory (Id, Name) VALUES (1, 'Standing');
INSERT INTO ActivityCategory (Id, Name) VALUES (2, 'Sitting');

CREATE TABLE Activity (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ActivityCategoryId INTEGER NOT NULL REFERENCES ActivityCategory (Id),
    StartTime DATETIME NOT NULL,
    EndTime DATETIME,
    Weight REAL NOT NULL,
    Calories REAL
);
