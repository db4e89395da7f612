return new DataStoreInfoReturn { DataStores = new[] { new DataStoreInfo { Id = "files", Name = "Sample folder files" } } };
