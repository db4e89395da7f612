/*
 * Plain data holders pairing a source metadata property with the target-system properties it maps
 * to, an index flag and custom action links.
 */
using System;
using System.Collections.Generic;
using DorbeRex.Search.DataAccess;

namespace DorbeRex.Search.Common.TargetSystems
{
	public class TargetSystemMetadataPropertyInfo
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Type { get; set; }
		public string EditUrl { get; set; }
	}

	public class MetadataPropertyRegistrationInfo
	{
		/// <summary>
		/// Creates both lists up front; because their setters are private, callers fill them rather
		/// than assign new ones.
		/// </summary>
		public MetadataPropertyRegistrationInfo()
		{
			TargetProperties = new List<TargetSystemMetadataPropertyInfo>();
			CustomActions = new List<ActionUrl>();
		}

		public MetadataItem SourceProperty { get; set; }
		public List<TargetSystemMetadataPropertyInfo> TargetProperties { get; private set; }
		public bool IsIncludedIntoFullTextIndex { get; set; }
		public List<ActionUrl> CustomActions { get; private set; }
	}
}
