/*
 * Eight custom parameter types, each pinned to an explicit integer from 0 to 7, so a member's
 * number stays the same even if members are reordered.
 */
using System;
using DorbeRex.Search.Common;

namespace RallaRen.Search.WebApp.Models
{
    public enum CustomParameterType
    {
        TextBox = 0,
        CheckBox = 1,
        DropDownList = 2,
        TimeSpan = 3,
        CustomEditor = 4,
        SingleLine = 5,
        TextArea = 6,
        Undefined = 7
    }

}
