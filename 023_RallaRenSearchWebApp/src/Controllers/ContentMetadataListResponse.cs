/*
 * Holds two lists of property names, the available properties and the available enrichment
 * pipeline properties, as a response model.
 */
using RallaRen.Search.Security;
using RallaRen.Search.WebApp.Controllers.Common;
using RallaRen.Search.WebApp.Models;
using RallaRen.Search.WebApp.Util;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.DataAccess.EncryptorUtil;
using DorbeRex.Search.Service;
using System.Collections.Generic;
using System.Net.Http;

namespace RallaRen.Search.WebApp.Controllers
{
    public class ContentMetadataListResponse
    {
        /// <summary>
        /// Both lists start empty, not null, so callers can add to them or serialize them without
        /// null checks.
        /// </summary>
        public ContentMetadataListResponse()
        {
            AvailableProperties = new List<string>();
            AvailableEnrichmentPipelineProperties = new List<string>();
        }

        public List<string> AvailableProperties { get; set; }

        public List<string> AvailableEnrichmentPipelineProperties { get; set; }
    }
}
