/*
 * Progress snapshot of a background task for JSON clients; Status serializes as its enum name
 * rather than a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace RallaRen.Search.WebApp.Models
{
    public class AsyncTaskModel
    {
        public Guid Id { get; set; }
        public int Progress { get; set; }
        public string StatusMessage { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public AsyncTaskStatus Status { get; set; }
    }
}
