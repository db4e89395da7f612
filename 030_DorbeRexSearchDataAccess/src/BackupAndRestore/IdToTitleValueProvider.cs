/*
 * Wraps the value provider of an integer id property so that reading returns the mapped title
 * instead. Writing throws NotSupportedException, so this provider serves serialization only.
 */
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;

namespace DorbeRex.Search.DataAccess.BackupAndRestore
{
    internal class IdToTitleValueProvider : IValueProvider
    {
        private readonly IValueProvider _originalValueProvider;
        private readonly Dictionary<int, string> _titlesByIds;

        public IdToTitleValueProvider(IValueProvider originalValueProvider, Dictionary<int, string> titlesByIds)
        {
            _titlesByIds = titlesByIds;
            _originalValueProvider = originalValueProvider;
        }

        public object? GetValue(object target)
        {
            var targetId = (int?)_originalValueProvider.GetValue(target);
            // Null or 0 counts as no reference and yields null. Any other id that is missing from
            // the map makes the indexer throw KeyNotFoundException.
            if (targetId == null || targetId == 0)
                return null;

            return _titlesByIds[(int)targetId];
        }

        public void SetValue(object target, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
