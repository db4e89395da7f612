var files = Directory.GetFiles(HttpContext.Current.Server.MapPath("~/SubConnectors/Sample")).OrderBy(f => f).ToArray();
return new FullCrawlFirstPageReturn {
	Items = files.Take(2).Select(f => new CrawlReturnItem { Id = Path.GetFileName(f), SubId = Path.GetFileName(f), DataStoreTypeId = "FILE", LastUpdate = File.GetLastWriteTimeUtc(f) }).ToArray(),
	MoreExist = files.Length > 2,
	NextSyncToken = new SyncToken("2"),
	AdditionalChangesFirstSyncToken = new SyncToken(DateTime.UtcNow.ToString("o")) };
