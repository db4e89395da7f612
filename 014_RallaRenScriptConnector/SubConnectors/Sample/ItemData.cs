string path = Path.Combine(HttpContext.Current.Server.MapPath("~/SubConnectors/Sample"), Path.GetFileName(itemDataRequestDetails.Id));
if (!File.Exists(path))
	return new ItemReturn { NotFound = true };
return new ItemReturn { Title = Path.GetFileName(path), FileExtension = "cs", FileData = File.ReadAllBytes(path), LastUpdateDate = File.GetLastWriteTimeUtc(path), IsPublic = true };
