// The delta token holds the time of the previous crawl; files written since then are returned.
DateTime since = string.IsNullOrEmpty(deltaSyncToken.Value) ? DateTime.MinValue : DateTime.Parse(deltaSyncToken.Value, null, System.Globalization.DateTimeStyles.RoundtripKind);
var files = Directory.GetFiles(HttpContext.Current.Server.MapPath("~/SubConnectors/Sample")).Where(f => File.GetLastWriteTimeUtc(f) > since).OrderBy(f => f);
return new CrawlReturn {
	Items = files.Select(f => new CrawlReturnItem { Id = Path.GetFileName(f), SubId = Path.GetFileName(f), DataStoreTypeId = "FILE", LastUpdate = File.GetLastWriteTimeUtc(f) }).ToArray(),
	NextSyncToken = new SyncToken(DateTime.UtcNow.ToString("o")) };
