using System.Collections.Generic;
using DorbeRex.Search.Common.DynamicUi;

namespace DorbeRex.Search.Common
{
    /// <summary>
    /// A target plugin's settings screen as the admin UI shows it: its parameters, login prompts
    /// and allowed security options.
    /// </summary>
    public class iDestinationExtensibleUI : iDestinationUIDiscoveryInfoBase
    {
        public List<StringParameter> StringParameters { get; set; } = new List<StringParameter>();
        public List<BooleanParameter> BooleanParameters { get; set; } = new List<BooleanParameter>();
        public List<ChoiceParameter> ChoiceParameters { get; set; } = new List<ChoiceParameter>();

        public bool allowEveryoneOption { get; set; }
    }

    /// <summary>
    /// The login prompts and security options both forms of a target's settings screen share.
    /// </summary>
    public abstract class iDestinationUIDiscoveryInfoBase
    {
        public bool Login { get; set; }
        public string LoginDesc { get; set; }
        public string LoginPrompt { get; set; }
        public string PasswordPrompt { get; set; }

        public bool allowADOption { get; set; }
        public bool allowNativeOption { get; set; }
    }
}
