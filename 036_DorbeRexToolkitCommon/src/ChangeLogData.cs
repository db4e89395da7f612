/*
 * Carries a change-log Hashtable together with a maximum last-update timestamp.
 */
using System;
using System.Collections;

namespace DorbeRex.Toolkit.Common
{
    public struct ChangeLogData 
    {
        public Hashtable ChangeLog;
        public DateTime MaxLastUpdateTime;
    }
}
