return new StringArrayReturn { Values = groupId == "sample-readers" ? new[] { "sample-reader", "sample-editor" } : new string[0] };
