/*
 * Defines the built-in index property names and the schema settings for each one. Most properties
 * have a plain name and a prefixed name. PropertyDefinition pairs the two names with a CLR Type,
 * which TypeText and IsMultiValue read, and with boolean flags for how the property is indexed and
 * returned. Three static arrays group the definitions: 42 common ones, five content-specific ones,
 * and a set whose prefixed names start with DYNAMICPREFIX and which set no flags.
 * ScriptableProperties lists 14 prefixed names drawn from the first two arrays. Every value the
 * arrays use is a const, so the textual order of the static fields doesn't affect their
 * initialization.
 */
using System;

namespace DorbeRex.Toolkit.Common
{
    /// <summary>
    /// Holds const strings and static arrays only. The consts are copied into calling assemblies at
    /// compile time, so changing one of their values only takes effect in assemblies that are
    /// rebuilt. The arrays are ordinary public static fields that are read at run time and are
    /// neither readonly nor immutable, so a change made through them is seen by every reader in the
    /// process.
    /// </summary>
    public static class BuiltinProperties
    {
        /// <summary>
        /// Most prefixed names are this prefix plus the plain value, for example "escbase_" +
        /// "contentid" = "escbase_contentid". The ACL1 to ACL10 and bad-doc ACL pairs are the
        /// exceptions noted further down.
        /// </summary>
        public const string ESCBASEPREFIX = "escbase_";
        /// <summary>
        /// This prefix itself starts with ESCBASEPREFIX, so any name that passes a StartsWith test
        /// for it also passes a StartsWith test for ESCBASEPREFIX. To tell the two kinds apart,
        /// test this longer prefix first. For example, "escbase_content_" + "page_count" gives
        /// "escbase_content_page_count". The Name "Content_Type" appears lowercased in its prefixed
        /// form, "escbase_content_content_type", so an ordinal comparison of the remainder after
        /// the prefix does not always equal Name.
        /// </summary>
        public const string DYNAMICPREFIX = "escbase_content_";


        //--------------------------------------------------
        // Default property names.
        // Common across Content Servers and Content Types.
        //--------------------------------------------------

        public const string ACL1 = "escbaseacl1";
        /// <summary>
        /// Like ACL1 above, ACL1 to ACL10 already contain "escbase" and are character-for-character
        /// equal to PREFIXED_ACL1 to PREFIXED_ACL10. Their definitions therefore have the same
        /// string in Name and PrefixedName.
        /// </summary>
        public const string ACL2 = "escbaseacl2";
        public const string ACL3 = "escbaseacl3";
        public const string ACL4 = "escbaseacl4";
        public const string ACL5 = "escbaseacl5";
        public const string ACL6 = "escbaseacl6";
        public const string ACL7 = "escbaseacl7";
        public const string ACL8 = "escbaseacl8";
        public const string ACL9 = "escbaseacl9";
        public const string ACL10 = "escbaseacl10";
        /// <summary>
        /// Unlike the ACL values, these plain values have no "escbase" in them, and their prefixed
        /// forms add "escbase_", for example "fullcontrol1" becomes "escbase_fullcontrol1".
        /// </summary>
        public const string FULLCONTROLACL1 = "fullcontrol1";
        public const string FULLCONTROLACL2 = "fullcontrol2";
        public const string FULLCONTROLACL3 = "fullcontrol3";
        public const string FULLCONTROLACL4 = "fullcontrol4";
        public const string FULLCONTROLACL5 = "fullcontrol5";
        public const string FULLCONTROLACL6 = "fullcontrol6";
        public const string FULLCONTROLACL7 = "fullcontrol7";
        public const string FULLCONTROLACL8 = "fullcontrol8";
        public const string FULLCONTROLACL9 = "fullcontrol9";
        public const string FULLCONTROLACL10 = "fullcontrol10";
        public const string AUTHOR = "author";
        /// <summary>
        /// Equal to PREFIXED_BADOCACL ("escbasebadocacl"). This is the constant paired with it in
        /// PropertyDefinitions, so that entry also has identical Name and PrefixedName.
        /// </summary>
        public const string ESCBASEBADOCACL = "escbasebadocacl";
        public const string BADOCACL = "badocacl";
        public const string ACL = "acl";
        public const string FULLCONTROL = "fullcontrol";
        public const string CONTAINER = "container";
        /// <summary>
        /// Defined below with typeof(int), so TypeText reports "Integer" and values stay within the
        /// Int32 range.
        /// </summary>
        public const string CONTENTID = "contentid";
        public const string CONTENTSOURCE = "contentsource";
        public const string CRAWLURL = "crawlurl";
        public const string CRAWLWARNINGS = "crawlwarnings";
        public const string DATASTOREID = "datastoreid";
        public const string DATASTORENAME = "datastorename";
        public const string FILEEXTENSION = "fileextension";
        public const string FULLTEXTCONTENT = "fulltextcontent";
        public const string HASCRAWLWARNINGS = "hascrawlwarnings";
        public const string ID = "id";
        public const string ORIGINALDOCUMENTID = "originaldocumentid";
        public const string ISDOCUMENT = "isdocument";
        public const string ISPUBLIC = "ispublic";
        public const string ITEMACLHR = "itemaclhr";
        /// <summary>
        /// The value keeps an underscore, "itemaclhr_fullcontrol", that the constant's identifier
        /// drops. Its prefixed counterpart is "escbase_itemaclhr_fullcontrol".
        /// </summary>
        public const string ITEMACLHRFULLCONTROL = "itemaclhr_fullcontrol";
        public const string ITEMACLSDDL = "itemaclsddl";
        public const string ITEMCRAWLDATEUTC = "itemcrawldateutc";
        public const string MIMETYPE = "mimetype";
        public const string SUBID = "subid";
        public const string TITLE = "title";
        /// <summary>
        /// Also typed as int in PropertyDefinitions, so values are Int32 and are at most
        /// 2,147,483,647.
        /// </summary>
        public const string SIZE = "size";
        public const string URL = "url";
        public const string DATASTORETYPEID = "datastoretypeid";
        public const string DATASTORETYPENAME = "datastoretypename";
        public const string LASTUPDATEUTC = "lastupdateutc";

        //--------------------------------------------------
        // Prefixed property names.
        //--------------------------------------------------

        public const string PREFIXED_ACL = "escbase_acl";
        /// <summary>
        /// These ten values have no underscore after "escbase", so they don't start with
        /// ESCBASEPREFIX. Removing that prefix won't turn them back into plain names, because for
        /// them the plain and prefixed strings are identical.
        /// </summary>
        public const string PREFIXED_ACL1 = "escbaseacl1";
        public const string PREFIXED_ACL2 = "escbaseacl2";
        public const string PREFIXED_ACL3 = "escbaseacl3";
        public const string PREFIXED_ACL4 = "escbaseacl4";
        public const string PREFIXED_ACL5 = "escbaseacl5";
        public const string PREFIXED_ACL6 = "escbaseacl6";
        public const string PREFIXED_ACL7 = "escbaseacl7";
        public const string PREFIXED_ACL8 = "escbaseacl8";
        public const string PREFIXED_ACL9 = "escbaseacl9";
        public const string PREFIXED_ACL10 = "escbaseacl10";
        public const string PREFIXED_FULLCONTROL = "escbase_fullcontrol";
        public const string PREFIXED_FULLCONTROLACL1 = "escbase_fullcontrol1";
        public const string PREFIXED_FULLCONTROLACL2 = "escbase_fullcontrol2";
        public const string PREFIXED_FULLCONTROLACL3 = "escbase_fullcontrol3";
        public const string PREFIXED_FULLCONTROLACL4 = "escbase_fullcontrol4";
        public const string PREFIXED_FULLCONTROLACL5 = "escbase_fullcontrol5";
        public const string PREFIXED_FULLCONTROLACL6 = "escbase_fullcontrol6";
        public const string PREFIXED_FULLCONTROLACL7 = "escbase_fullcontrol7";
        public const string PREFIXED_FULLCONTROLACL8 = "escbase_fullcontrol8";
        public const string PREFIXED_FULLCONTROLACL9 = "escbase_fullcontrol9";
        public const string PREFIXED_FULLCONTROLACL10 = "escbase_fullcontrol10";
        /// <summary>
        /// Same shape as the PREFIXED_ACLn values: there is no underscore after "escbase", and the
        /// string equals ESCBASEBADOCACL.
        /// </summary>
        public const string PREFIXED_BADOCACL = "escbasebadocacl";
        public const string PREFIXED_CONTENTID = "escbase_contentid";
        public const string PREFIXED_CONTENTSOURCE = "escbase_contentsource";
        public const string PREFIXED_CRAWLURL = "escbase_crawlurl";
        public const string PREFIXED_CRAWLWARNINGS = "escbase_crawlwarnings";
        public const string PREFIXED_DATASTOREID = "escbase_datastoreid";
        public const string PREFIXED_DATASTORENAME = "escbase_datastorename";
        public const string PREFIXED_HASCRAWLWARNINGS = "escbase_hascrawlwarnings";
        public const string PREFIXED_ID = "escbase_id";
        public const string PREFIXED_ORIGINALDOCUMENTID = "escbase_originaldocumentid";
        public const string PREFIXED_ISDOCUMENT = "escbase_isdocument";
        public const string PREFIXED_ISPUBLIC = "escbase_ispublic";
        public const string PREFIXED_ITEMACLHR = "escbase_itemaclhr";
        /// <summary>
        /// "escbase_" + ITEMACLHRFULLCONTROL, with the underscore inside the value kept.
        /// </summary>
        public const string PREFIXED_ITEMACLHR_FULLCONTROL = "escbase_itemaclhr_fullcontrol";
        public const string PREFIXED_ITEMACLSDDL = "escbase_itemaclsddl";
        public const string PREFIXED_ITEMCRAWLDATEUTC = "escbase_itemcrawldateutc";
        public const string PREFIXED_MIMETYPE = "escbase_mimetype";
        public const string PREFIXED_SUBID = "escbase_subid";
        public const string PREFIXED_DATASTORETYPEID = "escbase_datastoretypeid";
        public const string PREFIXED_DATASTORETYPENAME = "escbase_datastoretypename";
        public const string PREFIXED_LASTUPDATEUTC = "escbase_lastupdateutc";
        public const string PREFIXED_TITLE = "escbase_title";
        public const string PREFIXED_SIZE = "escbase_size";
        public const string PREFIXED_URL = "escbase_url";
        public const string PREFIXED_AUTHOR = "escbase_author";
        public const string PREFIXED_CONTAINER = "escbase_container";
        public const string PREFIXED_FILEEXTENSION = "escbase_fileextension";

        //------------------------------
        // Definitions
        //------------------------------
        public class PropertyDefinition
        {
            /// <summary>
            /// In the first two arrays this is one of the plain-name constants. In
            /// DynamicPropertyDefinitions it keeps mixed case, as in "Content_Type". Names are not
            /// unique across arrays: "title" is the Name of the TITLE entry in
            /// ContentSpecificPropertyDefinitions and also of the first dynamic entry, so only
            /// PrefixedName ("escbase_title" versus "escbase_content_title") tells them apart.
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Unique across all three arrays. For the ACL1 to ACL10 entries and the
            /// ESCBASEBADOCACL entry it is the same string as Name.
            /// </summary>
            public string PrefixedName { get; set; }
            /// <summary>
            /// Both TypeText and IsMultiValue dereference this property, so it must be set before
            /// either is read. A null Type makes both throw NullReferenceException.
            /// </summary>
            public Type Type { get; set; }

            /// <summary>
            /// Maps the CLR Type to a schema type label. string and string[] both become "Text",
            /// bool becomes "Boolean", int becomes "Integer" and DateTime becomes "DateTime".
            /// Whether a property holds several values is reported separately by IsMultiValue
            /// rather than by this label.
            /// </summary>
            public string TypeText
            {
                get
                {
                    // Switches on Type.Name, the short name without namespace, so the match is by
                    // that short name alone. typeof(string[]).Name is "String[]", which is why
                    // that case is listed.
                    switch (this.Type.Name)
                    {
                        // Falling through from "String" into "String[]" gives both the same label.
                        // For example, the TITLE entry (string) and the AUTHOR entry (string[])
                        // both read "Text".
                        case "String":
                        case "String[]":
                            return "Text";
                        case "Boolean":
                            return "Boolean";
                        // "Int32" is typeof(int).Name. Other integer widths, such as long with the
                        // name "Int64", do not match and fall to the default case.
                        case "Int32":
                            return "Integer";
                        case "DateTime":
                            return "DateTime";
                        // Any Type outside the listed cases throws, for example typeof(double) or
                        // typeof(bool[]) ("Boolean[]"). Every Type used in the three arrays below
                        // hits a case, so reading TypeText on any of those entries doesn't throw.
                        // A new definition must use one of the listed types or extend this switch.
                        default:
                            throw new ApplicationException("Invalid Property Type");
                    }
                }
            }

            /// <summary>
            /// True for any array Type. In the arrays below, the only array type used is string[],
            /// which TypeText also accepts.
            /// </summary>
            public bool IsMultiValue
            {
                // For example, the 22 ACL-style entries, AUTHOR and the dynamic "creator" entry
                // are string[], so this is true for them. All other entries are scalar.
                get { return this.Type.IsArray; }
            }

            /// <summary>
            /// All nine flags are auto-properties that default to false. The initializers below set
            /// only the flags that are true, so an omitted flag is false. The explicit "= false"
            /// settings on ORIGINALDOCUMENTID and on ISDOCUMENT and ISPUBLIC have the same effect
            /// as leaving them out.
            /// </summary>
            public bool IsActive { get; set; }
            public bool IsRefinable { get; set; }
            public bool IsRetrievable { get; set; }
            public bool IsSearchable { get; set; }
            public bool IsFullTextIndex { get; set; }
            public bool IsExactMatch { get; set; }
            public bool IsSortable { get; set; }
            /// <summary>
            /// Set true only on the 22 string[] entries of PropertyDefinitions: ACL1 to ACL10,
            /// FULLCONTROLACL1 to FULLCONTROLACL10, ESCBASEBADOCACL and FULLCONTROL.
            /// </summary>
            public bool IsReadOnly { get; set; }
            /// <summary>
            /// No initializer in the three arrays sets this flag, so it reads false for every
            /// entry, including the DynamicPropertyDefinitions entries.
            /// </summary>
            public bool IsDynamic { get; set; }

        }

        /// <summary>
        /// Holds 42 entries, each with IsActive true. It is a static field, so there is one shared
        /// copy of these objects, and a setter called on an element changes it for every reader.
        /// Within this array, LASTUPDATEUTC is the only sortable entry and DATASTORETYPENAME the
        /// only full-text one.
        /// </summary>
        public static PropertyDefinition[] PropertyDefinitions = new [] {
                 new PropertyDefinition { 
                    // This entry and the next 21 (ACL1 to ACL10, FULLCONTROLACL1 to
                    // FULLCONTROLACL10, ESCBASEBADOCACL and FULLCONTROL) carry the same flag set:
                    // active, retrievable, searchable, exact-match and read-only, but not
                    // refinable or sortable.
                    Name = ACL1, PrefixedName = PREFIXED_ACL1, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL2, PrefixedName = PREFIXED_ACL2, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL3, PrefixedName = PREFIXED_ACL3, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL4, PrefixedName = PREFIXED_ACL4, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL5, PrefixedName = PREFIXED_ACL5, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL6, PrefixedName = PREFIXED_ACL6, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL7, PrefixedName = PREFIXED_ACL7, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL8, PrefixedName = PREFIXED_ACL8, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL9, PrefixedName = PREFIXED_ACL9, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ACL10, PrefixedName = PREFIXED_ACL10, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL1, PrefixedName = PREFIXED_FULLCONTROLACL1, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL2, PrefixedName = PREFIXED_FULLCONTROLACL2, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL3, PrefixedName = PREFIXED_FULLCONTROLACL3, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL4, PrefixedName = PREFIXED_FULLCONTROLACL4, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL5, PrefixedName = PREFIXED_FULLCONTROLACL5, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL6, PrefixedName = PREFIXED_FULLCONTROLACL6, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL7, PrefixedName = PREFIXED_FULLCONTROLACL7, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL8, PrefixedName = PREFIXED_FULLCONTROLACL8, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL9, PrefixedName = PREFIXED_FULLCONTROLACL9, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROLACL10, PrefixedName = PREFIXED_FULLCONTROLACL10, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = ESCBASEBADOCACL, PrefixedName = PREFIXED_BADOCACL, Type = typeof(string[]), 
                    IsActive = true, IsRetrievable = true, 
                    IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = FULLCONTROL, PrefixedName = PREFIXED_FULLCONTROL, Type = typeof(string[]), 
                    IsActive = true, 
                    IsRetrievable = true, IsSearchable = true, IsExactMatch = true, IsReadOnly = true},
                new PropertyDefinition { 
                    Name = CONTENTID, PrefixedName = PREFIXED_CONTENTID, Type = typeof(int), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = SIZE, PrefixedName = PREFIXED_SIZE, Type = typeof(int), 
                    IsActive = true, IsRefinable = true, 
                    IsSearchable = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = CONTENTSOURCE, PrefixedName = PREFIXED_CONTENTSOURCE, Type = typeof(string), 
                    IsActive = true, IsRefinable = true, IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { 
                    Name = CRAWLURL, PrefixedName = PREFIXED_CRAWLURL, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsExactMatch = true, IsSearchable = true},
                new PropertyDefinition { 
                    Name = CRAWLWARNINGS, PrefixedName = PREFIXED_CRAWLWARNINGS, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = DATASTOREID, PrefixedName = PREFIXED_DATASTOREID, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = DATASTORENAME, PrefixedName = PREFIXED_DATASTORENAME, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { 
                    Name = HASCRAWLWARNINGS, PrefixedName = PREFIXED_HASCRAWLWARNINGS, Type = typeof(bool), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = ID, PrefixedName = PREFIXED_ID, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { 
                    Name = ORIGINALDOCUMENTID, PrefixedName = PREFIXED_ORIGINALDOCUMENTID, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsRefinable = true, IsSearchable = false},
                new PropertyDefinition { 
                    Name = ISDOCUMENT, PrefixedName = PREFIXED_ISDOCUMENT, Type = typeof(bool), 
                    IsActive = true, IsRefinable = false, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = ISPUBLIC, PrefixedName = PREFIXED_ISPUBLIC, Type = typeof(bool), 
                    IsActive = true, IsRefinable = false, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = ITEMACLHR, PrefixedName = PREFIXED_ITEMACLHR, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = ITEMACLHRFULLCONTROL, PrefixedName = PREFIXED_ITEMACLHR_FULLCONTROL, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = ITEMCRAWLDATEUTC, PrefixedName = PREFIXED_ITEMCRAWLDATEUTC, Type = typeof(DateTime), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = MIMETYPE, PrefixedName = PREFIXED_MIMETYPE, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = SUBID, PrefixedName = PREFIXED_SUBID, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true},
                new PropertyDefinition { 
                    Name = DATASTORETYPEID, PrefixedName = PREFIXED_DATASTORETYPEID, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { 
                    Name = DATASTORETYPENAME, PrefixedName = PREFIXED_DATASTORETYPENAME, Type = typeof(string), 
                    IsActive = true, IsRetrievable = true, IsSearchable = true, IsFullTextIndex = true},
                new PropertyDefinition { 
                    Name = LASTUPDATEUTC, PrefixedName = PREFIXED_LASTUPDATEUTC, Type = typeof(DateTime), 
                    IsActive = true, IsRefinable = true, 
                    IsSearchable = true, IsRetrievable = true, IsSortable = true}
        };

        /// <summary>
        /// Holds five entries, each active, retrievable and searchable. TITLE and AUTHOR are also
        /// full-text indexed. AUTHOR is string[], so it is multi-valued "Text". FILEEXTENSION,
        /// AUTHOR and URL are refinable. The TITLE entry shares its Name "title" with the first
        /// DynamicPropertyDefinitions entry but not its PrefixedName.
        /// </summary>
        public static PropertyDefinition[] ContentSpecificPropertyDefinitions = new [] {
                new PropertyDefinition { Name = TITLE, PrefixedName = PREFIXED_TITLE, 
                    Type = typeof(string), IsActive = true,
                    IsRetrievable = true, IsSearchable = true, IsFullTextIndex = true},
                new PropertyDefinition { Name = CONTAINER, PrefixedName = PREFIXED_CONTAINER, 
                    Type = typeof(string), IsActive = true,
                    IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { Name = FILEEXTENSION, PrefixedName = PREFIXED_FILEEXTENSION, 
                    Type = typeof(string), IsActive = true,
                    IsRefinable = true, IsRetrievable = true, IsSearchable = true},
                new PropertyDefinition { Name = AUTHOR, PrefixedName = PREFIXED_AUTHOR, 
                    Type = typeof(string[]), 
                    IsActive = true, IsRefinable = true, IsRetrievable = true, 
					   IsSearchable = true, IsFullTextIndex = true},
                new PropertyDefinition { Name = URL, PrefixedName = PREFIXED_URL, 
                    Type = typeof(string), IsActive = true, 
                    IsRetrievable = true, IsSearchable = true, IsRefinable = true}
        };
    
        /// <summary>
        /// Holds prefixed names, not plain names, drawn from both definition arrays. SIZE,
        /// CRAWLURL, ID, ORIGINALDOCUMENTID, ISDOCUMENT, ISPUBLIC, MIMETYPE, SUBID and
        /// LASTUPDATEUTC come from PropertyDefinitions, and the rest from
        /// ContentSpecificPropertyDefinitions. Matching against this list must use PrefixedName,
        /// and the match is an exact string comparison.
        /// </summary>
        /// <summary>
        /// The document properties text extraction reads from a file, by the name the extraction
        /// gives them (its key without namespace, dashes as underscores); a content takes one as
        /// the column "[escbase_content_name]".
        /// </summary>
        public static PropertyDefinition[] DynamicPropertyDefinitions = new[] {
                new PropertyDefinition { Name = "title", PrefixedName = "escbase_content_title", Type = typeof(string) },
                new PropertyDefinition { Name = "creator", PrefixedName = "escbase_content_creator", Type = typeof(string[]) },
                new PropertyDefinition { Name = "subject", PrefixedName = "escbase_content_subject", Type = typeof(string) },
                new PropertyDefinition { Name = "description", PrefixedName = "escbase_content_description", Type = typeof(string) },
                new PropertyDefinition { Name = "language", PrefixedName = "escbase_content_language", Type = typeof(string) },
                new PropertyDefinition { Name = "Content_Type", PrefixedName = "escbase_content_content_type", Type = typeof(string) },
                new PropertyDefinition { Name = "created", PrefixedName = "escbase_content_created", Type = typeof(DateTime) },
                new PropertyDefinition { Name = "modified", PrefixedName = "escbase_content_modified", Type = typeof(DateTime) },
                new PropertyDefinition { Name = "page_count", PrefixedName = "escbase_content_page_count", Type = typeof(int) }
        };

        /// <summary>
        /// The 14 entries resolve to these types. PREFIXED_AUTHOR resolves to string[] and is the
        /// only multi-valued one. PREFIXED_SIZE is int, PREFIXED_ISDOCUMENT and PREFIXED_ISPUBLIC
        /// are bool, and PREFIXED_LASTUPDATEUTC is DateTime. The rest are string. None of the
        /// read-only ACL-style prefixed names appear here.
        /// </summary>
        public static string[] ScriptableProperties = new[] {
            PREFIXED_AUTHOR, PREFIXED_CONTAINER, PREFIXED_SIZE, 
            PREFIXED_CRAWLURL, PREFIXED_FILEEXTENSION, PREFIXED_ID, PREFIXED_ORIGINALDOCUMENTID, PREFIXED_ISDOCUMENT, PREFIXED_ISPUBLIC, 
            PREFIXED_MIMETYPE, PREFIXED_SUBID, PREFIXED_TITLE, PREFIXED_URL, PREFIXED_LASTUPDATEUTC };
    }
}
