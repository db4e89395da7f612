using System;

namespace RallaRen.Search.WebApp.Util
{
    /// <summary>
    /// IsMessageHtml tells the handler whether the message may be shown as HTML.
    /// </summary>
    public class AppException : Exception
    {
        public AppException(string message, bool isMessageHtml = false) : base(message)
        {
            IsMessageHtml = isMessageHtml;
        }

        public bool IsMessageHtml { get; set; }
    }
}
