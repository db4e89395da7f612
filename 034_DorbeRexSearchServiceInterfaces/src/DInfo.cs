namespace DorbeRex.Search.Service.Interfaces
{
    /// <summary>
    /// data that is returned to the box so that it can be configured correctly
    /// also note that all the Boolean flags need to be either set to true or false explicitly
    /// in the connector data object, to be safe.  Don't rely on default system assignment.
    /// </summary>
    public abstract class DInfo
    {
        /// <summary>
        /// String fields hold the default prompts and descriptions. Bool fields without an
        /// initializer start false by the language, which the summary above asks connectors not to
        /// rely on.
        /// </summary>
        public string ConnectorTitle = "Dataset Connector";

        #region Login and Password
        /// <summary>
        /// does the connect support an login
        /// </summary>
        public bool Login;

        /// <summary>
        /// The prompt for the login
        /// </summary>
        public string LoginPrompt = "Login";

        /// <summary>
        /// The description for the login
        /// </summary>
        public string LoginDesc = "Enter your secure id";
        /// <summary>
        /// does the connector require a password
        /// </summary>
        public bool Password;

        /// <summary>
        /// Set this to true if only showing the password
        /// </summary>
        public bool LoginPasswordOnly = false;

        /// <summary>
        /// The prompt for the login
        /// </summary>
        public string PasswordPrompt = "Password";

        /// <summary>
        /// The description for the login
        /// </summary>
        public string PrasswordDesc = "Enter your password";
        #endregion

        /// <summary>
        /// DiscoveryInfo compares this with typeof(...).Name, so it must be the bare interface type
        /// name. The empty default matches none of them.
        /// </summary>
        public string InterfaceName = string.Empty;

        #region Connection Parameters 1,2,3,and 4
        /// <summary>
        /// does the connector support connection param 1
        /// </summary>
        public bool ConnParam = false;

        /// <summary>
        /// is the connection param 1 required
        /// </summary>
        public bool ConnParamRequired = false;

        /// <summary>
        /// the prompt for connection param 1
        /// </summary>
        public string ConnParamPrompt = "Parameter";

        /// <summary>
        /// The description for connection param 1
        /// </summary>
        public string ConnParamDesc = "Enter a parameter";

        /// <summary>
        /// Default value for connection parameter 1
        /// </summary>
        public string ConnParamDefault = "";

        /// <summary>
        /// does the connector support connection param 2
        /// </summary>
        public bool ConnParam2 = false;

        /// <summary>
        /// is the connection param 2 required
        /// </summary>
        public bool ConnParamRequired2 = false;

        /// <summary>
        /// the prompt for connection param 2
        /// </summary>
        public string ConnParamPrompt2 = "Parameter";

        /// <summary>
        /// The description for connection param 2
        /// </summary>
        public string ConnParamDesc2 = "Enter a parameter";

        /// <summary>
        /// Default value for connection parameter 2
        /// </summary>
        public string ConnParamDefault2 = "";

        /// <summary>
        /// does the connector support connection param 3
        /// </summary>
        public bool ConnParam3 = false;

        /// <summary>
        /// is the connection param 3 required
        /// </summary>
        public bool ConnParamRequired3 = false;

        /// <summary>
        /// the prompt for connection param 3
        /// </summary>
        public string ConnParamPrompt3 = "Parameter";

        /// <summary>
        /// The description for connection param 3
        /// </summary>
        public string ConnParamDesc3 = "Enter a parameter";

        /// <summary>
        /// Default value for connection parameter 3
        /// </summary>
        public string ConnParamDefault3 = "";

        /// <summary>
        /// does the connector support connection param 4
        /// </summary>
        public bool ConnParam4 = false;

        /// <summary>
        /// is the connection param 4 required
        /// </summary>
        public bool ConnParamRequired4 = false;

        /// <summary>
        /// the prompt for connection param 4
        /// </summary>
        public string ConnParamPrompt4 = "Parameter";

        /// <summary>
        /// The description for connection param 4
        /// </summary>
        public string ConnParamDesc4 = "Enter a parameter";

        /// <summary>
        /// Default value for connection parameter 4
        /// </summary>
        public string ConnParamDefault4 = "";
        #endregion

        #region Connection Bool Parameters 1,2,3, and 4
        /// <summary>
        /// does the connector support bool connection parameter 1
        /// </summary>
        public bool ConnBoolParam = false;

        /// <summary>
        /// What is the default value of bool connection parameter
        /// </summary>
        public bool ConnBoolParamDefault = false;

        /// <summary>
        /// the prompt for bool connection parameter 1
        /// </summary>
        public string ConnBoolParamPrompt = "Bool Parameter";

        /// <summary>
        /// The description for bool connection parameter 1
        /// </summary>
        public string ConnBoolParamDesc = "Check for this to be true";

        /// <summary>
        /// does the connector support bool connection parameter 2
        /// </summary>
        public bool ConnBoolParam2 = false;

        /// <summary>
        /// What is the default value of bool connection parameter
        /// </summary>
        public bool ConnBoolParamDefault2 = false;

        /// <summary>
        /// the prompt for bool connection parameter 2
        /// </summary>
        public string ConnBoolParamPrompt2 = "Bool Parameter";

        /// <summary>
        /// The description for bool connection parameter 2
        /// </summary>
        public string ConnBoolParamDesc2 = "Check for this to be true";

        /// <summary>
        /// does the connector support bool connection parameter 3
        /// </summary>
        public bool ConnBoolParam3 = false;

        /// <summary>
        /// What is the default value of bool connection parameter
        /// </summary>
        public bool ConnBoolParamDefault3 = false;

        /// <summary>
        /// the prompt for bool connection parameter 3
        /// </summary>
        public string ConnBoolParamPrompt3 = "Bool Parameter";

        /// <summary>
        /// The description for bool connection parameter 3
        /// </summary>
        public string ConnBoolParamDesc3 = "Check for this to be true";

        /// <summary>
        /// does the connector support bool connection parameter 4
        /// </summary>
        public bool ConnBoolParam4 = false;

        /// <summary>
        /// What is the default value of bool connection parameter
        /// </summary>
        public bool ConnBoolParamDefault4 = false;

        /// <summary>
        /// the prompt for bool connection parameter 4
        /// </summary>
        public string ConnBoolParamPrompt4 = "Bool Parameter";

        /// <summary>
        /// The description for bool connection parameter 4
        /// </summary>
        public string ConnBoolParamDesc4 = "Check for this to be true";
        #endregion

        #region Choice Connection Parameters 1, 2, 3, and 4

        /// <summary>
        /// This is a connection parameter those values need to come from a list of options
        /// </summary>
        public bool ConnChoiceParam = false;

        /// <summary>
        /// Is the choice parameter required
        /// </summary>
        public bool ConnChoiceParamRequired = false;

        /// <summary>
        /// The prompt for the choice parameter 
        /// </summary>
        public string ConnChoiceParamPrompt = "Parameter";

        /// <summary>
        /// THe description of the choice parameter
        /// </summary>
        public string ConnChoiceParamDesc = "Enter a parameter";

        /// <summary>
        /// The default value of the choice parameter
        /// </summary>
        public string ConnChoiceParamDefault = "";

        /// <summary>
        /// The choices for the choice parameter, delimitted by vertical pipes
        /// </summary>
        public string ConnChoiceParamChoices = "";

        /// <summary>
        /// This is a connection parameter those values need to come from a list of options
        /// </summary>
        public bool ConnChoiceParam2 = false;

        /// <summary>
        /// Is the choice parameter required
        /// </summary>
        public bool ConnChoiceParamRequired2 = false;

        /// <summary>
        /// The prompt for the choice parameter 
        /// </summary>
        public string ConnChoiceParamPrompt2 = "Parameter";

        /// <summary>
        /// THe description of the choice parameter
        /// </summary>
        public string ConnChoiceParamDesc2 = "Enter a parameter";

        /// <summary>
        /// The default value of the choice parameter
        /// </summary>
        public string ConnChoiceParamDefault2 = "";

        /// <summary>
        /// The choices for the choice parameter, delimitted by vertical pipes
        /// </summary>
        public string ConnChoiceParamChoices2 = "";

        /// <summary>
        /// This is a connection parameter those values need to come from a list of options
        /// </summary>
        public bool ConnChoiceParam3 = false;

        /// <summary>
        /// Is the choice parameter required
        /// </summary>
        public bool ConnChoiceParamRequired3 = false;

        /// <summary>
        /// The prompt for the choice parameter 
        /// </summary>
        public string ConnChoiceParamPrompt3 = "Parameter";

        /// <summary>
        /// THe description of the choice parameter
        /// </summary>
        public string ConnChoiceParamDesc3 = "Enter a parameter";

        /// <summary>
        /// The default value of the choice parameter
        /// </summary>
        public string ConnChoiceParamDefault3 = "";

        /// <summary>
        /// The choices for the choice parameter, delimitted by vertical pipes
        /// </summary>
        public string ConnChoiceParamChoices3 = "";

        /// <summary>
        /// This is a connection parameter those values need to come from a list of options
        /// </summary>
        public bool ConnChoiceParam4 = false;

        /// <summary>
        /// Is the choice parameter required
        /// </summary>
        public bool ConnChoiceParamRequired4 = false;

        /// <summary>
        /// The prompt for the choice parameter 
        /// </summary>
        public string ConnChoiceParamPrompt4 = "Parameter";

        /// <summary>
        /// THe description of the choice parameter
        /// </summary>
        public string ConnChoiceParamDesc4 = "Enter a parameter";

        /// <summary>
        /// The default value of the choice parameter
        /// </summary>
        public string ConnChoiceParamDefault4 = "";

        /// <summary>
        /// The choices for the choice parameter, delimitted by vertical pipes
        /// </summary>
        public string ConnChoiceParamChoices4 = "";
        #endregion

        #region Content System Levels Config
        /// <summary>
        /// does the connector support content filter
        /// </summary>
        public bool ContentFilter;

        /// <summary>
        /// does the connector support default template
        /// </summary>
        public bool SupportsTemplates;

        /// <summary>
        /// is the connector filter required
        /// </summary>
        public bool ContentFilterRequired;

        /// <summary>
        /// the prompt for content filter
        /// </summary>
        public string ContentFilterPrompt = "Filter";

        /// <summary>
        /// The description for content filter
        /// </summary>
        public string ContentFilterDesc = "Enter a filter";
        #endregion

        /// <summary>
        /// Current Version of Connector API (Dll) - set by the Box
        /// </summary>
        public string CurrentVersion = "";

        #region Source System Config Parameters

        /// <summary>
        /// does the connector support servers i.e. ability to connect to multiple servers in the same crawl
        /// </summary>
        public bool Servers;

        /// <summary>
        /// does the connector require explicit server selection i.e. cannot auto load any servers
        /// </summary>
        public bool ServersAutoLoad;

        /// <summary>
        /// the prompt for servers
        /// </summary>
        public string ServersPrompt = "Servers";

        /// <summary>
        /// The description for servers
        /// </summary>
        public string ServersDesc = "Select or Enter a server to connect to.";

        /// <summary>
        /// does the connector support datastores
        /// </summary>
        public bool DataStores;

        /// <summary>
        /// the prompt for datastores
        /// </summary>
        public string DataStoresPrompt = "Datastores";

        /// <summary>
        /// The description for datastores
        /// </summary>
        public string DataStoresDesc = "Pick a datastore";

        #endregion

        public string SubLicenseCode = "";
        public bool DisableWizard;

        public bool ScrubDataAlways;

        public bool ImpersonateUser = false;

        /// <summary>
        /// The MultiLoginDelimiter below joins the user list, so with the default comma users u1
        /// and u2 go out as "u1,u2".
        /// </summary>
        public bool MultiLoginEnabled = false;

        // Used for pasing a list of users to the connector in OData Filter query for Enterprise Search
        public string MultiLoginDelimiter = ",";
    }
}
