return new SystemIdentityInfoPageReturn { Items = new List<SystemIdentityInfo> { new SystemIdentityInfo { UniqueId = "sample-readers", Name = "Sample Readers" } } };
