-- The connector cache's template database (ConnectorCache: ~/Data/CacheDbTemplate.vdb5). The build
-- makes it with sqlite3, the engine behind the VistaDB stand-in (stubs/VistaDB).
CREATE TABLE Cache (
  id NVARCHAR NOT NULL,
  subid NVARCHAR NOT NULL,
  foldersubid NVARCHAR NOT NULL,
  lastupdate DATETIMEOFFSET,
  extension NVARCHAR,
  data NTEXT,
  PRIMARY KEY (id, subid, foldersubid)
);
