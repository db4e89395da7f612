/*
 * Declares string constants for the column keys, choice values and content types of five mapping
 * classes that all derive from ListMappingBase. ListMappingBase's only member is a static helper
 * that casts a raw column value to a requested type, using that type's default when the value is
 * null. NullOrEmptyPropertiesConverter plugs into JavaScriptSerializer and writes objects of the
 * SecurityIdentities type as a dictionary of their public properties, dropping ignored, null and
 * empty-string values. SIDMapping keeps a sorted, comma-wrapped list of levels in one string
 * field. MergeLevels rewrites that field and raises flagChange, and CompareLevels searches it, so
 * both depend on the same delimiter format.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Text.RegularExpressions;
using System.Web.Script;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Xml.Serialization;
using DorbeRex.Search.Common;
using DorbeRex.Search.DataAccess;
using Newtonsoft.Json;
using System.Data.SqlClient;

                namespace DorbeRex.Search.Common{

                /// <summary>
                /// Column keys for the dataset metadata mapping. Each COLUMN_ constant's value is
                /// the string code passes around, so a constant can be renamed freely, but changing
                /// its value changes every caller's key. This class holds everything
                /// ListMapping_DorbeRexMetadata holds, plus one column (UnstucturedDataOptions) and
                /// one content type (Document Metadata).
                /// </summary>
                public class ListMapping_DorbeRexDatasetMetadata: ListMappingBase {
                public const string COLUMN_TITLE  = "Title";
                public const string COLUMN__MODERATIONCOMMENTS  = "_ModerationComments";
                public const string COLUMN_FILE_X0020_TYPE  = "File_x0020_Type";
                public const string COLUMN_PROPERTY  = "Property";
                public const string COLUMN_METADATA_X0020_DESCRIPTION  = "Metadata_x0020_Description";
                public const string COLUMN_COLUMN  = "Column";
                public const string COLUMN_BOOLEAN_X0020_INDICATORS  = "Boolean_x0020_Indicators";
                public const string COLUMN_ACTIVE  = "Active";
                public const string COLUMN_SETTINGS  = "Settings";
                public const string COLUMN_MANAGED_X0020_PROPERTY  = "Managed_x0020_Property";
                public const string COLUMN_ALERTS  = "Alerts";
                public const string COLUMN_LOCKED  = "Locked";
                public const string COLUMN_CONTENT  = "Content";
                public const string COLUMN_CONTENTTYPE  = "ContentType";
                public const string COLUMN_TEXT_X0020_VALUE  = "Text_x0020_Value";
                public const string COLUMN_SEPARATOR  = "Separator";
                public const string COLUMN_MAPPED_X0020_TYPES  = "Mapped_x0020_Types";
                public const string COLUMN_MAX_X0020_ROWS  = "Max_x0020_Rows";
                /// <summary>
                /// This constant's name leaves out the escaped segment its value keeps, so a text
                /// search for the value will not find the name; only the value is the key string.
                /// </summary>
                public const string COLUMN_MULTIVALUED  = "Multi_x002d_Valued";
                public const string COLUMN_SINGLE_X0020_VALUE  = "Single_x0020_Value";
                public const string COLUMN_CUSTOMBOOL1  = "CustomBool1";
                public const string COLUMN_CUSTOMBOOL2  = "CustomBool2";
                public const string COLUMN_CUSTOMDATE1  = "CustomDate1";
                public const string COLUMN_CUSTOMDATE2  = "CustomDate2";
                public const string COLUMN_CUSTOMNUMBER1  = "CustomNumber1";
                public const string COLUMN_CUSTOMNUMBER2  = "CustomNumber2";
                public const string COLUMN_CUSTOMTEXT1  = "CustomText1";
                public const string COLUMN_CUSTOMTEXT2  = "CustomText2";
                public const string COLUMN_LCID  = "LCID";
                /// <summary>
                /// The CHOICE_ values here equal the CONTENTTYPE_ constants at the end of the class
                /// character for character, so a change to one spelling has to be made in both
                /// places or comparisons between them stop matching.
                /// </summary>
                public class COLUMN_CONTENTTYPE_OPTIONS{
                         public const string CHOICE_TEXTMETADATA  = "Text Metadata";
                         public const string CHOICE_BOOLEANMETADATA  = "Boolean Metadata";
                         public const string CHOICE_DATETIMEMETADATA  = "DateTime Metadata";
                         public const string CHOICE_INTEGERMETADATA  = "Integer Metadata";
                         public const string CHOICE_NUMERICMETADATA  = "Numeric Metadata";
                         public const string CHOICE_DOCUMENTMETADATA  = "Document Metadata";
                         public const string CHOICE_FOLDER  = "Folder";
                }
                /// <summary>
                /// Only the dataset mapping declares this column; its allowed values are the
                /// CHOICE_ strings in the nested class that follows.
                /// </summary>
                public const string COLUMN_UNSTUCTUREDDATAOPTIONS  = "UnstucturedDataOptions";
                public class COLUMN_UNSTUCTUREDDATAOPTIONS_OPTIONS{
                         /// <summary>
                         /// Each value keeps its spaces and parentheses while the constant names
                         /// flatten them to underscores, for example "File (network share)" is
                         /// CHOICE_FILE_NETWORKSHARE_, so comparisons must use the value, not text
                         /// rebuilt from the name.
                         /// </summary>
                         public const string CHOICE_NONE_METADATAONLY_  = "None (metadata only)";
                         public const string CHOICE_TEXT_DATABASECOLUMNS_  = "Text (database columns)";
                         public const string CHOICE_FILE_NETWORKSHARE_  = "File (network share)";
                         public const string CHOICE_FILE_DATABASEBLOB_  = "File (database blob)";
                         public const string CHOICE_FILE_DATABASETEXT_  = "File (database text)";
                         public const string CHOICE_FILE_CREATEZIP_  = "File (create zip)";
                }
                /// <summary>
                /// ID, Modified and Created close the column list of every mapping class in this
                /// file with the same three values, so code can read them through any of the
                /// classes.
                /// </summary>
                public const string COLUMN_ID  = "ID";
                public const string COLUMN_MODIFIED  = "Modified";
                public const string COLUMN_CREATED  = "Created";
                                /// <summary>
                                /// Each CONTENTTYPE_ value is paired with a CONTENTTYPE_HANDLER_
                                /// constant of the same suffix; Folder is the only content type
                                /// without a handler constant, here and in the other four classes.
                                /// </summary>
                                public const string CONTENTTYPE_TEXTMETADATA = "Text Metadata";
                                public const string CONTENTTYPE_HANDLER_TEXTMETADATA="Text columns";
                                public const string CONTENTTYPE_BOOLEANMETADATA = "Boolean Metadata";
                                public const string CONTENTTYPE_HANDLER_BOOLEANMETADATA="";
                                public const string CONTENTTYPE_DATETIMEMETADATA = "DateTime Metadata";
                                public const string CONTENTTYPE_HANDLER_DATETIMEMETADATA="";
                                public const string CONTENTTYPE_INTEGERMETADATA = "Integer Metadata";
                                public const string CONTENTTYPE_HANDLER_INTEGERMETADATA="";
                                public const string CONTENTTYPE_NUMERICMETADATA = "Numeric Metadata";
                                public const string CONTENTTYPE_HANDLER_NUMERICMETADATA="";
                                public const string CONTENTTYPE_DOCUMENTMETADATA = "Document Metadata";
                                public const string CONTENTTYPE_HANDLER_DOCUMENTMETADATA="";
                                public const string CONTENTTYPE_FOLDER = "Folder";
 		}
 		/// <summary>
 		/// Column keys for the destinations mapping, whose content types name target kinds (FAST,
 		/// SharePoint, web service, custom API) and whose columns cover servers, crawl schedules,
 		/// logins and sync bookkeeping.
 		/// </summary>
 		public class ListMapping_DorbeRexDestinations: ListMappingBase {
                public const string COLUMN_TITLE  = "Title";
                public const string COLUMN__MODERATIONCOMMENTS  = "_ModerationComments";
                public const string COLUMN_FILE_X0020_TYPE  = "File_x0020_Type";
                /// <summary>
                /// Declared ahead of COLUMN_CONTENTTYPE; declaration order has no effect on const
                /// values, so the options and the column constant can be reordered freely.
                /// </summary>
                public class COLUMN_CONTENTTYPE_OPTIONS{
                         public const string CHOICE_TARGETFAST  = "Target FAST";
                         public const string CHOICE_TARGETSHAREPOINT  = "Target SharePoint";
                         public const string CHOICE_TARGETWEBSERVICE  = "Target WebService";
                         public const string CHOICE_TARGETCUSTOMAPI  = "Target Custom API";
                         public const string CHOICE_ITEM  = "Item";
                         public const string CHOICE_FOLDER  = "Folder";
                }
                public const string COLUMN_FULL_X0020_CRAWL_X0020_SCHEDULE  = "Full_x0020_Crawl_x0020_Schedule";
                public const string COLUMN_LAST_X0020_SYNCRONIZED  = "Last_x0020_Syncronized";
                /// <summary>
                /// The value stops mid-word: "Incremental_x0020_Crawl_x0020_Sc" is 11 + 7 + 5 + 7 +
                /// 2 = 32 characters, and no column value in this file is longer; a key rebuilt
                /// from the constant name would be a longer string that does not match.
                /// </summary>
                public const string COLUMN_INCREMENTAL_X0020_CRAWL_X0020_SCHEDULE  = "Incremental_x0020_Crawl_x0020_Sc";
                public const string COLUMN_CUSTOMBOOL1  = "CustomBool1";
                public const string COLUMN_CUSTOMBOOL2  = "CustomBool2";
                public const string COLUMN_CUSTOMTEXT1  = "CustomText1";
                public const string COLUMN_CUSTOMTEXT2  = "CustomText2";
                public const string COLUMN_SERVICE_X0020_PATH  = "Service_x0020_Path";
                public const string COLUMN_INCLUDE_X0020_FILES  = "Include_x0020_Files";
                public const string COLUMN_CONTENTTYPE  = "ContentType";
                public const string COLUMN_SHAREPOINT_X0020_SITE  = "SharePoint_x0020_Site";
                public const string COLUMN_SHAREPOINT_X0020_LIST_X0020_NAME  = "SharePoint_x0020_List_x0020_Name";
                public const string COLUMN_DB_X0020_LOGIN  = "DB_x0020_Login";
                public class COLUMN_SHAREPOINT_X0020_MODE_OPTIONS{
                         public const string CHOICE_WEBSERVICE  = "WebService";
                         public const string CHOICE_DIRECTAPI  = "Direct API";
                }
                /// <summary>
                /// Its allowed values are the two CHOICE_ strings in the nested options class just
                /// above.
                /// </summary>
                public const string COLUMN_SHAREPOINT_X0020_MODE  = "SharePoint_x0020_Mode";
                public const string COLUMN_SMART_X0020_FULL_X0020_CRAWL  = "Smart_x0020_Full_x0020_Crawl";
                public const string COLUMN_PASSWORD  = "Password";
                public const string COLUMN_LOGIN_X0020_PROMPT  = "Login_x0020_Prompt";
                public const string COLUMN_SECURITY_X0020_MODEL  = "Security_x0020_Model";
                public const string COLUMN_SYNC_X0020_ID  = "Sync_x0020_Id";
                public const string COLUMN_SYNC_X0020_START  = "Sync_x0020_Start";
                public const string COLUMN_LAST_X0020_DURATION  = "Last_x0020_Duration";
                public const string COLUMN_ALERTS  = "Alerts";
                public const string COLUMN_CONTENT_X0020_SOURCE_X0020_ID  = "Content_x0020_Source_x0020_ID";
                /// <summary>
                /// Status values are upper case, with a space in "NOT RUNNING"; C# == on strings is
                /// ordinal and case-sensitive, so "Running" would not equal CHOICE_RUNNING unless
                /// the caller ignores case.
                /// </summary>
                public class COLUMN_SYNCSTATUS_OPTIONS{
                         public const string CHOICE_RUNNING  = "RUNNING";
                         public const string CHOICE_PAUSED  = "PAUSED";
                         public const string CHOICE_PAUSING  = "PAUSING";
                         public const string CHOICE_FAILED  = "FAILED";
                         public const string CHOICE_STOPPING  = "STOPPING";
                         public const string CHOICE_NOTRUNNING  = "NOT RUNNING";
                }
                public const string COLUMN_SYNCSTATUS  = "SyncStatus";
                public const string COLUMN_JOB_X0020_ID  = "Job_x0020_ID";
                /// <summary>
                /// Another 32-character value that stops mid-word, as do the values for
                /// security-only updates, blocked file extensions and the extract-text field name
                /// below; each must be used exactly as stored.
                /// </summary>
                public const string COLUMN_SHAREPOINT_X0020_MAPPING_X0020_SCRIPT  = "SharePoint_x0020_Mapping_x0020_S";
                public const string COLUMN_ALLOW_X0020_SECURITY_X0020_ONLY_X0020_UPDATES  = "Allow_x0020_Security_x0020_Only_";
                public const string COLUMN_MAXIMUM_X0020_SYNC_X0020_THREADS  = "Maximum_x0020_Sync_x0020_Threads";
                public const string COLUMN_SYNC_X0020_ITEM_X0020_COUNT  = "Sync_x0020_Item_x0020_Count";
                public const string COLUMN_LASTUPDATEDATE  = "LastUpdatedate";
                public const string COLUMN_CUSTOMTEXT3  = "CustomText3";
                public const string COLUMN_CUSTOMTEXT4  = "CustomText4";
                public const string COLUMN_CUSTOMDATE1  = "CustomDate1";
                public const string COLUMN_CUSTOMDATE2  = "CustomDate2";
                public const string COLUMN_CUSTOMNUMBER1  = "CustomNumber1";
                public const string COLUMN_CUSTOMNUMBER2  = "CustomNumber2";
                public const string COLUMN_BLOCKED_X0020_FILE_X0020_EXTENSIONS  = "Blocked_x0020_File_x0020_Extensi";
                /// <summary>
                /// The only constant in these classes whose name is in mixed case; C# identifiers
                /// are case-sensitive, so it must be written exactly as
                /// COLUMN_FILE_X0020_ContentType.
                /// </summary>
                public const string COLUMN_FILE_X0020_ContentType  = "File_x0020_ContentType";
                public const string COLUMN_RETRY_X0020_COUNT  = "Retry_x0020_Count";
                public const string COLUMN_SP_X0020_READ_X0020_ROLE  = "SP_x0020_Read_x0020_Role";
                public const string COLUMN_SP_X0020_DENIAL_X0020_ROLE  = "SP_x0020_Denial_x0020_Role";
                public const string COLUMN_CONTENT_X0020_SERVER  = "Content_x0020_Server";
                public const string COLUMN_ADMIN_X0020_SERVER  = "Admin_x0020_Server";
                public const string COLUMN_SECURITY_X0020_SERVER  = "Security_x0020_Server";
                public const string COLUMN_COLLECTION  = "Collection";
                public const string COLUMN_QUERY_X0020_SERVER  = "Query_x0020_Server";
                public const string COLUMN_STATUS_X0020_SERVER  = "Status_x0020_Server";
                public const string COLUMN_TARGET_X0020_CLASS  = "Target_x0020_Class";
                public const string COLUMN_EXTRACT_X0020_TEXT  = "Extract_x0020_Text";
                public const string COLUMN_EXTRACT_X0020_TEXT_X0020_FIELD_X0020_NAME  = "Extract_x0020_Text_x0020_Field_x";
                public const string COLUMN_DOMAIN_X0020_SCOPE  = "Domain_x0020_Scope";
                public const string COLUMN_IS_X0020_DOC_X0020_LIBRARY  = "Is_x0020_Doc_x0020_Library";
                public const string COLUMN_FOLDER_X0020_MAPPED_X0020_FIELD  = "Folder_x0020_Mapped_x0020_Field";
                public const string COLUMN_UNZIP_X0020_FILES  = "Unzip_x0020_Files";
                public const string COLUMN_CUSTOMBOOL3  = "CustomBool3";
                public const string COLUMN_CUSTOMBOOL4  = "CustomBool4";
                public const string COLUMN_ID  = "ID";
                public const string COLUMN_MODIFIED  = "Modified";
                public const string COLUMN_CREATED  = "Created";
                                /// <summary>
                                /// The CONTENTTYPE_ values repeat the COLUMN_CONTENTTYPE_OPTIONS
                                /// choices one for one, Folder included.
                                /// </summary>
                                public const string CONTENTTYPE_TARGETFAST = "Target FAST";
                                public const string CONTENTTYPE_HANDLER_TARGETFAST="";
                                public const string CONTENTTYPE_TARGETSHAREPOINT = "Target SharePoint";
                                public const string CONTENTTYPE_HANDLER_TARGETSHAREPOINT="";
                                public const string CONTENTTYPE_TARGETWEBSERVICE = "Target WebService";
                                public const string CONTENTTYPE_HANDLER_TARGETWEBSERVICE="";
                                public const string CONTENTTYPE_TARGETCUSTOMAPI = "Target Custom API";
                                public const string CONTENTTYPE_HANDLER_TARGETCUSTOMAPI="";
                                public const string CONTENTTYPE_ITEM = "Item";
                                public const string CONTENTTYPE_HANDLER_ITEM="Create a new list item.";
                                public const string CONTENTTYPE_FOLDER = "Folder";
 		}
 		/// <summary>
 		/// Column keys for the groups mapping; its security-group-type column takes one of six
 		/// CHOICE_ values, and its account-status column shares its five values with the users
 		/// mapping.
 		/// </summary>
 		public class ListMapping_DorbeRexGroups: ListMappingBase {
                public const string COLUMN_TITLE  = "Title";
                public const string COLUMN__MODERATIONCOMMENTS  = "_ModerationComments";
                public const string COLUMN_FILE_X0020_TYPE  = "File_x0020_Type";
                public const string COLUMN_AD_X0020_SID  = "AD_x0020_SID";
                public const string COLUMN_SYSTEM_X0020_USER_X0020_ID  = "System_x0020_User_x0020_Id";
                public const string COLUMN_ALERTS  = "Alerts";
                public const string COLUMN_CONNECTION  = "Connection";
                public class COLUMN_CONTENTTYPE_OPTIONS{
                         /// <summary>
                         /// Both group content types are listed here and again as CONTENTTYPE_
                         /// constants at the end of the class, with identical values.
                         /// </summary>
                         public const string CHOICE_DORBEREXSECURITYGROUP2  = "DorbeRex Security Group2";
                         public const string CHOICE_DORBEREXSECURITYGROUP  = "DorbeRex Security Group";
                         public const string CHOICE_ITEM  = "Item";
                         public const string CHOICE_FOLDER  = "Folder";
                }
                public const string COLUMN_CONTENTTYPE  = "ContentType";
                public const string COLUMN_CREATE  = "Create";
                public const string COLUMN_ACTIVE  = "Active";
                public const string COLUMN_AD_X0020_USER  = "AD_x0020_User";
                /// <summary>
                /// These five values are identical to
                /// ListMapping_DorbeRexUsers.COLUMN_ACCOUNT_X0020_STATUS_OPTIONS; as plain string
                /// constants, a value taken from either class compares equal to the other.
                /// </summary>
                public class COLUMN_ACCOUNT_X0020_STATUS_OPTIONS{
                         public const string CHOICE_INVALID  = "Invalid";
                         public const string CHOICE_VALID  = "Valid";
                         public const string CHOICE_IGNORE  = "Ignore";
                         public const string CHOICE_INACTIVE  = "Inactive";
                         public const string CHOICE_DELAYED  = "Delayed";
                }
                public const string COLUMN_ACCOUNT_X0020_STATUS  = "Account_x0020_Status";
                public const string COLUMN_SYNCRONIZED  = "Syncronized";
                public const string COLUMN_LAST_X0020_SYNCRONIZED  = "Last_x0020_Syncronized";
                public const string COLUMN_AD_X0020_LOCATION  = "AD_x0020_Location";
                public const string COLUMN_NOSYNC  = "NoSync";
                /// <summary>
                /// Allowed values for COLUMN_SECURITY_X0020_GROUP_X0020_TYPE, declared right after;
                /// "Dynamic Users Only" contains spaces that the constant name drops.
                /// </summary>
                public class COLUMN_SECURITY_X0020_GROUP_X0020_TYPE_OPTIONS{
                         public const string CHOICE_STATIC  = "Static";
                         public const string CHOICE_DYNAMIC  = "Dynamic";
                         public const string CHOICE_DYNAMICUSERSONLY  = "Dynamic Users Only";
                         public const string CHOICE_EXPANDED  = "Expanded";
                         public const string CHOICE_REMAPPED  = "Remapped";
                         public const string CHOICE_NATIVE  = "Native";
                }
                public const string COLUMN_SECURITY_X0020_GROUP_X0020_TYPE  = "Security_x0020_Group_x0020_Type";
                public const string COLUMN_GROUPS_X0020_COUNT  = "Groups_x0020_Count";
                public const string COLUMN_USERS_X0020_COUNT  = "Users_x0020_Count";
                public const string COLUMN_GROUPS  = "Groups";
                public const string COLUMN_USERS  = "Users";
                public const string COLUMN_LAST_X0020_GROUP_X0020_CHANGE  = "Last_x0020_Group_x0020_Change";
                public const string COLUMN_LAST_X0020_USERS_X0020_CHANGE  = "Last_x0020_Users_x0020_Change";
                public const string COLUMN_REMAPPED_X0020_ID  = "Remapped_x0020_ID";
                public const string COLUMN_CUSTOMDATE1  = "CustomDate1";
                public const string COLUMN_CUSTOMDATE2  = "CustomDate2";
                public const string COLUMN_CUSTOMNUMBER1  = "CustomNumber1";
                public const string COLUMN_CUSTOMNUMBER2  = "CustomNumber2";
                public const string COLUMN_CUSTOMTEXT1  = "CustomText1";
                public const string COLUMN_CUSTOMTEXT2  = "CustomText2";
                public const string COLUMN_CUSTOMBOOL1  = "CustomBool1";
                public const string COLUMN_CUSTOMBOOL2  = "CustomBool2";
                public const string COLUMN_ID  = "ID";
                public const string COLUMN_MODIFIED  = "Modified";
                public const string COLUMN_CREATED  = "Created";
                                public const string CONTENTTYPE_DORBEREXSECURITYGROUP2 = "DorbeRex Security Group2";
                                public const string CONTENTTYPE_HANDLER_DORBEREXSECURITYGROUP2="";
                                public const string CONTENTTYPE_DORBEREXSECURITYGROUP = "DorbeRex Security Group";
                                public const string CONTENTTYPE_HANDLER_DORBEREXSECURITYGROUP="";
                                public const string CONTENTTYPE_ITEM = "Item";
                                public const string CONTENTTYPE_HANDLER_ITEM="Create a new list item.";
                                public const string CONTENTTYPE_FOLDER = "Folder";
 		}
 		/// <summary>
 		/// Column keys for the plain metadata mapping: every constant here also appears, with the
 		/// same value, in ListMapping_DorbeRexDatasetMetadata, which adds UnstucturedDataOptions
 		/// and the Document Metadata content type.
 		/// </summary>
 		public class ListMapping_DorbeRexMetadata: ListMappingBase {
                public const string COLUMN_TITLE  = "Title";
                public const string COLUMN__MODERATIONCOMMENTS  = "_ModerationComments";
                public const string COLUMN_FILE_X0020_TYPE  = "File_x0020_Type";
                /// <summary>
                /// Five typed metadata choices plus Folder; unlike the dataset mapping there is no
                /// Document Metadata choice, so a switch over these values cannot reach that case
                /// through this class.
                /// </summary>
                public class COLUMN_CONTENTTYPE_OPTIONS{
                         public const string CHOICE_TEXTMETADATA  = "Text Metadata";
                         public const string CHOICE_BOOLEANMETADATA  = "Boolean Metadata";
                         public const string CHOICE_DATETIMEMETADATA  = "DateTime Metadata";
                         public const string CHOICE_INTEGERMETADATA  = "Integer Metadata";
                         public const string CHOICE_NUMERICMETADATA  = "Numeric Metadata";
                         public const string CHOICE_FOLDER  = "Folder";
                }
                public const string COLUMN_METADATA_X0020_DESCRIPTION  = "Metadata_x0020_Description";
                public const string COLUMN_CONTENTTYPE  = "ContentType";
                public const string COLUMN_BOOLEAN_X0020_INDICATORS  = "Boolean_x0020_Indicators";
                public const string COLUMN_ACTIVE  = "Active";
                public const string COLUMN_SETTINGS  = "Settings";
                public const string COLUMN_LOCKED  = "Locked";
                public const string COLUMN_MANAGED_X0020_PROPERTY  = "Managed_x0020_Property";
                public const string COLUMN_ALERTS  = "Alerts";
                public const string COLUMN_PROPERTY  = "Property";
                public const string COLUMN_TEXT_X0020_VALUE  = "Text_x0020_Value";
                public const string COLUMN_COLUMN  = "Column";
                public const string COLUMN_CONTENT  = "Content";
                public const string COLUMN_MAPPED_X0020_TYPES  = "Mapped_x0020_Types";
                public const string COLUMN_MAX_X0020_ROWS  = "Max_x0020_Rows";
                public const string COLUMN_MULTIVALUED  = "Multi_x002d_Valued";
                public const string COLUMN_SEPARATOR  = "Separator";
                public const string COLUMN_SINGLE_X0020_VALUE  = "Single_x0020_Value";
                public const string COLUMN_CUSTOMBOOL1  = "CustomBool1";
                public const string COLUMN_CUSTOMBOOL2  = "CustomBool2";
                public const string COLUMN_CUSTOMDATE1  = "CustomDate1";
                public const string COLUMN_CUSTOMDATE2  = "CustomDate2";
                public const string COLUMN_CUSTOMNUMBER1  = "CustomNumber1";
                public const string COLUMN_CUSTOMNUMBER2  = "CustomNumber2";
                public const string COLUMN_CUSTOMTEXT1  = "CustomText1";
                public const string COLUMN_CUSTOMTEXT2  = "CustomText2";
                public const string COLUMN_LCID  = "LCID";
                public const string COLUMN_ID  = "ID";
                public const string COLUMN_MODIFIED  = "Modified";
                public const string COLUMN_CREATED  = "Created";
                                /// <summary>
                                /// Text Metadata is paired with the handler string "Text columns",
                                /// the same pairing as in the dataset mapping.
                                /// </summary>
                                public const string CONTENTTYPE_TEXTMETADATA = "Text Metadata";
                                public const string CONTENTTYPE_HANDLER_TEXTMETADATA="Text columns";
                                public const string CONTENTTYPE_BOOLEANMETADATA = "Boolean Metadata";
                                public const string CONTENTTYPE_HANDLER_BOOLEANMETADATA="";
                                public const string CONTENTTYPE_DATETIMEMETADATA = "DateTime Metadata";
                                public const string CONTENTTYPE_HANDLER_DATETIMEMETADATA="";
                                public const string CONTENTTYPE_INTEGERMETADATA = "Integer Metadata";
                                public const string CONTENTTYPE_HANDLER_INTEGERMETADATA="";
                                public const string CONTENTTYPE_NUMERICMETADATA = "Numeric Metadata";
                                public const string CONTENTTYPE_HANDLER_NUMERICMETADATA="";
                                public const string CONTENTTYPE_FOLDER = "Folder";
 		}
 		/// <summary>
 		/// Column keys for the users mapping; it shares the account-status choices with the groups
 		/// mapping and adds Full_x0020_DN and Group_x0020_Membership, which the groups mapping
 		/// lacks.
 		/// </summary>
 		public class ListMapping_DorbeRexUsers: ListMappingBase {
                public const string COLUMN_TITLE  = "Title";
                public const string COLUMN__MODERATIONCOMMENTS  = "_ModerationComments";
                public const string COLUMN_FILE_X0020_TYPE  = "File_x0020_Type";
                public const string COLUMN_SYSTEM_X0020_USER_X0020_ID  = "System_x0020_User_x0020_Id";
                public const string COLUMN_AD_X0020_USER  = "AD_x0020_User";
                public const string COLUMN_AD_X0020_SID  = "AD_x0020_SID";
                /// <summary>
                /// A single user content type besides Item and Folder; the same three values recur
                /// as CONTENTTYPE_ constants at the end of the class.
                /// </summary>
                public class COLUMN_CONTENTTYPE_OPTIONS{
                         public const string CHOICE_DORBEREXSECURITYUSER  = "DorbeRex Security User";
                         public const string CHOICE_ITEM  = "Item";
                         public const string CHOICE_FOLDER  = "Folder";
                }
                public const string COLUMN_CONTENTTYPE  = "ContentType";
                public const string COLUMN_ALERTS  = "Alerts";
                public const string COLUMN_CONNECTION  = "Connection";
                public class COLUMN_ACCOUNT_X0020_STATUS_OPTIONS{
                         public const string CHOICE_INVALID  = "Invalid";
                         public const string CHOICE_VALID  = "Valid";
                         public const string CHOICE_IGNORE  = "Ignore";
                         public const string CHOICE_INACTIVE  = "Inactive";
                         public const string CHOICE_DELAYED  = "Delayed";
                }
                public const string COLUMN_ACCOUNT_X0020_STATUS  = "Account_x0020_Status";
                public const string COLUMN_ACTIVE  = "Active";
                public const string COLUMN_FULL_X0020_DN  = "Full_x0020_DN";
                public const string COLUMN_CUSTOMBOOL1  = "CustomBool1";
                public const string COLUMN_CUSTOMBOOL2  = "CustomBool2";
                public const string COLUMN_CUSTOMTEXT1  = "CustomText1";
                public const string COLUMN_CUSTOMTEXT2  = "CustomText2";
                public const string COLUMN_GROUP_X0020_MEMBERSHIP  = "Group_x0020_Membership";
                public const string COLUMN_CUSTOMDATE1  = "CustomDate1";
                public const string COLUMN_CUSTOMDATE2  = "CustomDate2";
                public const string COLUMN_CUSTOMNUMBER1  = "CustomNumber1";
                public const string COLUMN_CUSTOMNUMBER2  = "CustomNumber2";
                /// <summary>
                /// Users and destinations are the only mappings with CustomText3 and CustomText4;
                /// the others stop at CustomText2.
                /// </summary>
                public const string COLUMN_CUSTOMTEXT3  = "CustomText3";
                public const string COLUMN_CUSTOMTEXT4  = "CustomText4";
                public const string COLUMN_ID  = "ID";
                public const string COLUMN_MODIFIED  = "Modified";
                public const string COLUMN_CREATED  = "Created";
                                public const string CONTENTTYPE_DORBEREXSECURITYUSER = "DorbeRex Security User";
                                public const string CONTENTTYPE_HANDLER_DORBEREXSECURITYUSER="";
                                public const string CONTENTTYPE_ITEM = "Item";
                                public const string CONTENTTYPE_HANDLER_ITEM="Create a new list item.";
                                public const string CONTENTTYPE_FOLDER = "Folder";
 		}
 	/*
 	 * Base class for defining virtual Class Mapping behavior
 	 */
 	public abstract class ListMappingBase
 	{
            /// <summary>
            /// Getter method to receive not null typed value.
            /// Should be use only for value types.
            /// </summary>
            /// <typeparam name="T">Requested type.</typeparam>
            /// <param name="colValue">Value from object collection.</param>
            /// <returns>Casted value or default for type.</returns>
            public static T GetValue<T>(object colValue)
            {
                // colValue ?? default(T) boxes the default when colValue is null, and the cast
                // then unboxes it: for T = int, null gives 0, and for T = int? it gives null. For
                // value types, a non-null value must be boxed as exactly T (or as int for int?): a
                // boxed long read as int throws InvalidCastException. DBNull.Value is not null, so
                // ?? leaves it in place and the cast throws for T such as int or string. For a
                // reference type, null comes back as null.
                return (T)(colValue ?? default(T));
            }
        }
}
namespace DorbeRex.Search.Common{
                /// <summary>
                /// Serializer plug-in that emits only informative properties: each public property
                /// becomes a dictionary entry unless it is marked [ScriptIgnore], holds null, or
                /// holds exactly the empty string.
                /// </summary>
                public class NullOrEmptyPropertiesConverter : JavaScriptConverter {
                        /// <summary>
                        /// A new one-element list is built on every read; JavaScriptSerializer
                        /// calls this converter only for the types it lists, here
                        /// global::SecurityIdentities alone.
                        /// </summary>
                        public override IEnumerable<System.Type> SupportedTypes {
                                get {
                                        var supportedTypes = new List<System.Type>();
                                        supportedTypes.Add(typeof(global::SecurityIdentities));
                                        return supportedTypes;
                                }
                        }
                        public override object Deserialize(IDictionary<string, object> dictionary, System.Type type, JavaScriptSerializer serializer) {
                                throw new NotImplementedException();
                        }
                        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer) {
                                Dictionary<string, object> result = new Dictionary<string, object>();
                                // GetProperties() with no arguments returns the public properties,
                                // and reflection does not promise an order, so the key order of
                                // the output follows whatever order it yields.
                                foreach (var property in obj.GetType().GetProperties()) {
                                        bool isNullable = property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>);
                                        // Properties carrying ScriptIgnoreAttribute are dropped
                                        // whatever their value, the same rule JavaScriptSerializer
                                        // applies when no converter is used.
                                        bool isDefinedScriptAttribute = property.IsDefined(typeof(ScriptIgnoreAttribute), true);
                                        object propValue = property.GetValue(obj, BindingFlags.Public, null, null, null);
                                        // For an object with Name = "", Count = 0, Note = null and
                                        // Active = false, the result is { Count: 0, Active: false
                                        // }. Zero and false are kept because only null and the
                                        // exact empty string are filtered, and a string of spaces
                                        // is kept too. A Nullable property without a value reads
                                        // back as null and is dropped.
                                        if (!isDefinedScriptAttribute && propValue != null && (propValue.GetType() != typeof (string) || (string) propValue != string.Empty)) {
                                                result.Add(property.Name, propValue);
                                        }
                                }
                                // The serializer writes this dictionary in place of the object and
                                // serializes the nested values itself.
                                return result;
                        }
                }

                /// <summary>
                /// Pairs a SID string and numeric id with a set of levels stored as one string of
                /// the form ",a,b,c,": a comma before, between and after the sorted entries, or ""
                /// when there are none. flagChange records that MergeLevels has rewritten that
                /// string; nothing here resets it.
                /// </summary>
                public class SIDMapping {
                        /// <summary>
                        /// SID starts null and id at 0; nothing in this class reads or checks
                        /// either.
                        /// </summary>
                        public string SID = null;
                        public int id;
                        public string type;
                        public bool flagChange = false;
                        /// <summary>
                        /// Tests membership by searching for the level wrapped in commas, which the
                        /// ",a,b," format makes exact: with levels ",10,2,", CompareLevels("1")
                        /// looks for ",1," and returns false, while CompareLevels("10") returns
                        /// true.
                        /// </summary>
                        public bool CompareLevels(string lvl) {
                                if (levels.Contains("," + lvl + ","))
                                        return true;
                                return false;
                        }

                        /// <summary>
                        /// Adds a level and rebuilds the whole string: the new value joins the
                        /// existing entries, which are sorted and rejoined in the ",a,b," form. For
                        /// example, levels ",3,7," and MergeLevels("5") give ["5","3","7"], which
                        /// sorts to ["3","5","7"], so levels becomes ",3,5,7,". Entries are not
                        /// de-duplicated: merging "3" again gives ",3,3,5,7,", which CompareLevels
                        /// still matches.
                        /// </summary>
                        public void MergeLevels(string lvl) {
                                ArrayList tmpLevels = new ArrayList();
                                tmpLevels.Add(lvl);
                                if (!string.IsNullOrEmpty(levels)) {
                                        // Trim(',') removes the outer delimiters so Split yields
                                        // only the entries: ",3,7," gives ["3","7"]; any empty
                                        // pieces from doubled commas are dropped by the loop
                                        // below.
                                        string[] tmplvl = levels.Trim(',').Split(',');
                                        tmpLevels.AddRange(tmplvl);
                                }

                                // ArrayList.Sort compares the strings with the default comparer,
                                // which orders them as culture-aware text, not as numbers: "10"
                                // sorts before "2", so ",2," merged with "10" becomes ",10,2,".
                                tmpLevels.Sort();
                                StringBuilder newlvl = new StringBuilder();
                                for (int i = 0;i <= tmpLevels.Count - 1;i++) {
                                        // Empty entries, such as an empty lvl, are skipped; a null
                                        // lvl throws here because ToString is called on it.
                                        if (string.IsNullOrEmpty(tmpLevels[i].ToString()))
                                                continue;
                                        // The leading comma is written only once, before the first
                                        // kept entry, so when every entry is empty levels ends up
                                        // as "" rather than ",".
                                        if (newlvl.Length == 0)
                                                newlvl.Append(",");
                                        // Each entry is followed by a comma, which completes the
                                        // ",a,b," shape that CompareLevels searches.
                                        newlvl.Append(tmpLevels[i]?.ToString() + ",");
                                }
                                levels = newlvl.ToString();
                                // Set on every call, even when lvl was empty or already present,
                                // so it signals that a merge ran, not that the set of levels grew.
                                flagChange = true;
                        }
                        /// <summary>
                        /// Starts as "" so CompareLevels on a new instance returns false instead of
                        /// failing; code that assigns it directly must keep the comma-wrapped
                        /// format, or CompareLevels will miss the first and last entries.
                        /// </summary>
                        public string levels = "";
                }
}
