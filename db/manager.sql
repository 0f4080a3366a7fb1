-- Manager database (manager.mdb, copied to MyManager.mdb): the table that CheckDB fills.
CREATE TABLE Managers (ID INTEGER PRIMARY KEY AUTOINCREMENT, CALL TEXT, MANAG TEXT);
