/*
 * Describes one metadata property: its source, data type, value source and a set of nine boolean
 * settings. The settings live in one dictionary, and two routes reach it: the individual Is*
 * properties, and MetadataSettings as comma-separated names. A one-way gate decides which route
 * wins, so the order in which properties are assigned matters. The value comes from a
 * ScriptableProperty, which either names a column or holds script text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using DorbeRex.Search.DataAccess.BackupAndRestore;
using DorbeRex.Search.DataAccess.DbImpl.Mappers;
using DorbeRex.Search.DataAccess.ExportAndImport;

namespace DorbeRex.Search.DataAccess
{
	public class MetadataItem : ItemBase
	{
		#region private IMapper
		/// <summary>
		/// These names are the dictionary keys and also the tokens that MetadataSettings reads and
		/// writes.
		/// </summary>
		[JsonIgnore]
		private static readonly string ACTIVE_KEY_STRING = "Active";
		[JsonIgnore]
		private static readonly string FULLTEXTINDEX_KEY_STRING = "FullTextIndex";
		[JsonIgnore]
		private static readonly string REFINABLE_KEY_STRING = "Refinable";
		[JsonIgnore]
		private static readonly string RETRIEVABLE_KEY_STRING = "Retrievable";
		[JsonIgnore]
		private static readonly string SEARCHABLE_KEY_STRING = "Searchable";
		[JsonIgnore]
		private static readonly string EXACTMATCH_KEY_STRING = "ExactMatch";
		[JsonIgnore]
		private static readonly string MULTIVALUED_KEY_STRING = "MultiValued";
		[JsonIgnore]
		private static readonly string SORTABLE_KEY_STRING = "Sortable";
		[JsonIgnore]
		private static readonly string READONLY_KEY_STRING = "ReadOnly";

		/// <summary>
		/// The gate starts true. Any Is* setter, or the first MetadataSettings assignment that gets
		/// through, sets it to false. After that, MetadataSettings assignments are ignored, so a
		/// flag set before MetadataSettings makes MetadataSettings have no effect.
		/// </summary>
		[JsonIgnore]
		protected bool _allowSettingsDictionaryUpdateFromValue;

		/// <summary>
		/// The base returns null, which makes TypeSpecificDataString assignments do nothing.
		/// Subclasses supply a mapper to fill type-specific data.
		/// </summary>
		protected virtual IMapper<MetadataItem> GetMapper()
		{
			return null;
		}
		#endregion

		public MetadataItem()
			: base()
		{
			Value = new ScriptableProperty();
			_allowSettingsDictionaryUpdateFromValue = true;
			// All nine keys are present from the start, so the Is* getters can index directly.
			// Removing a key would make its getter throw KeyNotFoundException.
			MetadataSettingsDictionary = new Dictionary<string, bool>() { { ACTIVE_KEY_STRING, false }, { REFINABLE_KEY_STRING, false }, { RETRIEVABLE_KEY_STRING, false }, { SEARCHABLE_KEY_STRING, false }, { FULLTEXTINDEX_KEY_STRING, false }, { EXACTMATCH_KEY_STRING, false }, { SORTABLE_KEY_STRING, false }, { READONLY_KEY_STRING, false }, { MULTIVALUED_KEY_STRING, false } };

		}

		/// <summary>
		/// This works write-only in practice: the getter always returns an empty string. The setter
		/// ignores blank input and hands other text to the mapper, which writes into this item.
		/// </summary>
		[JsonIgnore]		
		public string TypeSpecificDataString
		{
			get
			{
				return string.Empty;
			}
			set
			{
				if (string.IsNullOrWhiteSpace(value))
					return;
				var mapper = GetMapper();
				mapper?.DeserializeTypeSpecificData(value, this);  // Deserialize TypeSpecificData based on Mapper
			}
		}


		public string ContentType { get; set; }
		public MetadataValueDataType DataType { get; set; }
		/// <summary>
		/// This is the text form of DataType: reading gives the enum name, and writing parses it.
		/// </summary>
		public string DataTypeString { get { return DataType.ToString(); } set { DataType = EnumHelper.Parse<MetadataValueDataType>(value); } }
		public string Content { get; set; }
		public int? ContentSourceId { get; set; }
		public int? DatasetId { get; set; }
		public string Title { get; set; }
		public string Property { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// Each Is* property reads or writes its own dictionary entry and closes the
		/// MetadataSettings gate when set. This one, IsActive, backs the "Active" token.
		/// </summary>
		public bool IsActive
		{
			get
			{
				return MetadataSettingsDictionary[ACTIVE_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[ACTIVE_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsSearchable
		{
			get
			{
				return MetadataSettingsDictionary[SEARCHABLE_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[SEARCHABLE_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsFullTextIndex
		{
			get
			{
				return MetadataSettingsDictionary[FULLTEXTINDEX_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[FULLTEXTINDEX_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsRefinable
		{
			get
			{
				return MetadataSettingsDictionary[REFINABLE_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[REFINABLE_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsRetrievable
		{
			get
			{
				return MetadataSettingsDictionary[RETRIEVABLE_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[RETRIEVABLE_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsExactMatch
		{
			get
			{
				return MetadataSettingsDictionary[EXACTMATCH_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[EXACTMATCH_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsSortable
		{
			get
			{
				return MetadataSettingsDictionary[SORTABLE_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[SORTABLE_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return MetadataSettingsDictionary[READONLY_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[READONLY_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		/// <summary>
		/// Only the reference is read-only; the entries change through the Is* setters and
		/// MetadataSettings.
		/// </summary>
		[JsonIgnore]
		public Dictionary<string, bool> MetadataSettingsDictionary { get; }

		public string MetadataSettings
		{
			get
			{
				// This builds the names of the flags that are true, joined by commas. For example,
				// with only Active and Sortable set it yields those two names, and with none set
				// it yields an empty string.
				var strings = MetadataSettingsDictionary
					.Where(m => m.Value)
					.Select(m => m.Key);
				return string.Join(",", strings);
			}
			set
			{
				// While the gate is open, each known key becomes true only if its exact name is
				// listed, and unknown names are dropped. For example, "Active,Searchable,Foo" sets
				// two flags and clears the rest. Entries are not trimmed, so "Active, Searchable"
				// turns on only Active. A null value throws at Split.
				if (_allowSettingsDictionaryUpdateFromValue)
				{
					var values = value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
					// The keys are copied first so the loop does not enumerate the dictionary it
					// is writing to.
					foreach (var key in MetadataSettingsDictionary.Keys.ToList())
					{
						MetadataSettingsDictionary[key] = values.Contains(key);
					}
					_allowSettingsDictionaryUpdateFromValue = false;
				}
			}
		}

		public string Column { get; set; }

		
		public string Script { get; set; }

		[DoNotBackup]
		[DoNotExport]
		public DateTime LastModifiedTime { get; internal set; }

		public bool IsManagedProperty { get; set; }
		public bool IsManuallyCreated { get; set; }

		public MetadataCalculationMode ValueCalculationMode { get; set; }

		public string ValueCalculationModeString
		{
			get
			{
				return ValueCalculationMode.ToString();
			}
			set
			{
				ValueCalculationMode = EnumHelper.Parse<MetadataCalculationMode>(value);
			}
		}

		[JsonIgnore]
		public string ValueString
		{
			get
			{
				return Value.IsValueScripted ? Value.ScriptText : Value.Column;
			}
			set
			{
				// The slot is chosen from ValueCalculationMode at assignment time, so the mode
				// must be set first. For example, with mode Script, "x" becomes ScriptText "x" and
				// Column "". With any other mode, "x" becomes Column.
				bool isScripted = ValueCalculationMode == MetadataCalculationMode.Script;
				Value = new ScriptableProperty()
				{
					IsValueScripted = isScripted,
					Column = isScripted ? string.Empty : value,
					ScriptText = isScripted ? value : string.Empty,
				};
			}
		}

		/// <summary>
		/// The constructor makes this non-null, but the setter accepts null, and ValueString's
		/// getter would then throw.
		/// </summary>
		public ScriptableProperty Value { get; set; }

		public DateTime CustomDate1 { get; set; }
		public DateTime CustomDate2 { get; set; }
		public double CustomNumber1 { get; set; }
		public double CustomNumber2 { get; set; }
		public string CustomText1 { get; set; }
		public string CustomText2 { get; set; }
		public string ModerationComments { get; set; }
		public bool IsLocked { get; set; }
		public bool IsMultiValued
		{
			get
			{
				return MetadataSettingsDictionary[MULTIVALUED_KEY_STRING];
			}
			set
			{
				MetadataSettingsDictionary[MULTIVALUED_KEY_STRING] = value;
				_allowSettingsDictionaryUpdateFromValue = false;
			}
		}

		[DoNotBackup]
		[DoNotExport]
		public DateTime CreatedAt { get; set; }
		public MetadataPropertyType Type { get; set; }

		[NotMapped]
		[JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
		public SpecificParameters TargetSpecificParameters { get; set; }
	}
}
