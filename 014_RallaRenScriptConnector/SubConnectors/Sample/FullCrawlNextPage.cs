int skip = int.Parse(pageSyncToken.Value);
var files = Directory.GetFiles(HttpContext.Current.Server.MapPath("~/SubConnectors/Sample")).OrderBy(f => f).ToArray();
return new CrawlReturn {
	Items = files.Skip(skip).Take(2).Select(f => new CrawlReturnItem { Id = Path.GetFileName(f), SubId = Path.GetFileName(f), DataStoreTypeId = "FILE", LastUpdate = File.GetLastWriteTimeUtc(f) }).ToArray(),
	MoreExist = files.Length > skip + 2,
	NextSyncToken = new SyncToken((skip + 2).ToString()) };
