// A sample script connector: it crawls the files of its own folder, two per page.
return new DiscoveryInfo { ConnectorTitle = "Sample Script Connector", CurrentVersion = "1.0", DataStores = true, Types = true, UseDeltaForIncremental = true };
