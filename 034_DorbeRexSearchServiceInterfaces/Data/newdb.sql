-- The crawl cache template (Utilities.GetCacheDBConnection2: data/newdb.db): crawl points and
-- cached crawl items. Made by the build with sqlite3, as CacheDbTemplate.sql.
CREATE TABLE CrawlPoints (
  crawler NVARCHAR,
  contentid INT,
  folderid NVARCHAR,
  foldersubid NVARCHAR,
  datepoint DATETIME,
  data NTEXT
);
CREATE TABLE CrawlCache (
  contentid INT,
  id NVARCHAR,
  subid NVARCHAR,
  folderid NVARCHAR,
  foldersubid NVARCHAR,
  crawlid INT,
  extension NVARCHAR,
  data NTEXT,
  itemlastupdate DATETIME,
  lastUpdate DATETIME
);
