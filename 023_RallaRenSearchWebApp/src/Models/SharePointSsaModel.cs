/*
 * Carries a display name and a GUID identifier.
 */
using System;

namespace RallaRen.Search.WebApp.Models
{
    public class SharePointSsaModel
    {
        public string DisplayName { get; set; }

        public Guid Id { get; set; }
    }
}
