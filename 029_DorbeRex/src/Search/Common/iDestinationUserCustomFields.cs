namespace DorbeRex.Search.Common
{
    /// <summary>
    /// The values a content gives a target plugin's TextParam1-5 and BoolParam1-5.
    /// </summary>
    public class iDestinationUserCustomFields
    {
        public string customText1;
        public string customText2;
        public string customText3;
        public string customText4;
        public string customText5;
        public bool customBool1;
        public bool customBool2;
        public bool customBool3;
        public bool customBool4;
        public bool customBool5;
    }
}
