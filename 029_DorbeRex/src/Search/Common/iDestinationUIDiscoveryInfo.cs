namespace DorbeRex.Search.Common
{
    /// <summary>
    /// What a target plugin asks for on its settings screen: up to five text and five yes/no
    /// parameters (shown when their flag is set), the login prompts and which security options
    /// it allows. DestinationBase turns it into an iDestinationExtensibleUI.
    /// </summary>
    public class iDestinationUIDiscoveryInfo : iDestinationUIDiscoveryInfoBase
    {
        public bool TextParam1;
        public string TextParam1Desc;
        public string TextParam1Prompt;
        public bool TextParam1Required;
        public bool TextParam1IsMultiline;
        public int TextParam1NumberOfLines;
        public bool TextParam2;
        public string TextParam2Desc;
        public string TextParam2Prompt;
        public bool TextParam2Required;
        public bool TextParam2IsMultiline;
        public int TextParam2NumberOfLines;
        public bool TextParam3;
        public string TextParam3Desc;
        public string TextParam3Prompt;
        public bool TextParam3Required;
        public bool TextParam3IsMultiline;
        public int TextParam3NumberOfLines;
        public bool TextParam4;
        public string TextParam4Desc;
        public string TextParam4Prompt;
        public bool TextParam4Required;
        public bool TextParam4IsMultiline;
        public int TextParam4NumberOfLines;
        public bool TextParam5;
        public string TextParam5Desc;
        public string TextParam5Prompt;
        public bool TextParam5Required;
        public bool TextParam5IsMultiline;
        public int TextParam5NumberOfLines;
        public bool BoolParam1;
        public string BoolParam1Desc;
        public string BoolParam1Prompt;
        public bool BoolParam2;
        public string BoolParam2Desc;
        public string BoolParam2Prompt;
        public bool BoolParam3;
        public string BoolParam3Desc;
        public string BoolParam3Prompt;
        public bool BoolParam4;
        public string BoolParam4Desc;
        public string BoolParam4Prompt;
        public bool BoolParam5;
        public string BoolParam5Desc;
        public string BoolParam5Prompt;

        public bool allowEveryoneOption;
    }
}
