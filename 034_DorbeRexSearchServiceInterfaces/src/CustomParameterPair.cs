/*
 * Fixes the generic CustomPair to a string key and CustomParameter value, marked serializable;
 * both constructors defer to the base.
 */
using System;

namespace DorbeRex.Search.Service.Interfaces
{
    [Serializable]
    public class CustomParameterPair : CustomPair<string, CustomParameter>
    {
        public CustomParameterPair() : base() { }
        public CustomParameterPair(string key, CustomParameter value) : base(key, value) { }
    }
}
