/*
 * Connects the crawl pipeline to a Solr server through a SolrIndexCloudProcessor. The constructor
 * reads connection settings from the login, the password and the custom text fields. Init asks a
 * processor to get or create the collection and stores the name it returns. Every later operation
 * builds a new processor from the stored fields. Flushing drops the whole collection rather than
 * deleting documents from it.
 */
using RallaRen.ContentProcessing;
using RallaRen.SolrIndexCommon;
using DorbeRex.Search.Common;
using RallaRen.SolrIndexCommon.Model;
using RallaRen.SolrIndexCommon.Utilities;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;
using DorbeRex.Toolkit.Common;
using System;
using System.Text;

namespace RallaRen.SolrSearch.ConnectorsExtension
{
   public class SolrTarget : Target
   {
      private readonly ILogger _logger = LogManager.GetLogger(typeof(SolrTarget));
      ////solr specific
      private string _solrAddress = "";
      private string _solrCollection = "";
      private string _solrConfigName = "";
      private string _userId = "";
      private string _userPassword = "";
      /// <summary>
      /// Timeout in milliseconds. It stays 30000 unless customText4 parses as whole seconds, e.g.
      /// "45" becomes 45000; a value that does not parse sets it back to 30000.
      /// </summary>
      private int _timeout = 30000;

      public SolrTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
      {
         try
         {
            _userId = !string.IsNullOrEmpty(Login) ? Login : string.Empty;
            _userPassword = !string.IsNullOrEmpty(Password) ? Password : string.Empty;

            // The address is the only required setting; without it construction throws and no
            // target exists.
            if (string.IsNullOrEmpty(CustomFields.customText1))
            {
               throw new Exception("[Init] Solr Address was not provided");
            }

            _solrAddress = CustomFields.customText1.Trim().TrimEnd('/');

            if (!string.IsNullOrEmpty(CustomFields.customText2))
            {
               _solrConfigName = CustomFields.customText2;
            }

            if (!string.IsNullOrEmpty(CustomFields.customText4))
            {
               int timeoutSeconds;
               if (int.TryParse(CustomFields.customText4, out timeoutSeconds))
                  _timeout = timeoutSeconds * 1000;
               else
                  _timeout = 30000;
            }
            // Starts as the content item's target index; Init may replace it with the name the
            // processor returns.
            _solrCollection = contentItem.TargetIndex;
         }
         catch (Exception)
         {
            throw;
         }
      }

      public SolrTarget()
      {}

      public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
      {
         // The three text parameters enabled here line up with the custom fields the constructor
         // reads: 1 for the address, 2 for the configuration name and 4 for the timeout in
         // seconds.
         iDestinationUIDiscoveryInfo iduid = new iDestinationUIDiscoveryInfo
         {

            TextParam1 = true,
            TextParam1Prompt = "Solr Address",
            TextParam1Desc = "Solr Address Example: http://localhost:8983. The Solr Collection name will be computed from the content title",
            TextParam1Required = true,
            TextParam2 = true,
            TextParam2Prompt = "Custom Configuration Name",
            TextParam2Desc = "Optional. Specify an existing configuration. 'Default' configuration will be used by default",
            TextParam2Required = false,
            TextParam4 = true,
            TextParam4Desc = "Enter a global maximum time an connection may take for the Solr client (seconds).",
            TextParam4Prompt = "Connection timeout",
            TextParam4Required = false,
            allowEveryoneOption = false,
            allowNativeOption = false,
            allowADOption = false
         };

         return iduid;
      }


      public override void Init()
      {
         // Run this before sending content, so processors built afterwards carry the collection
         // name the server reported.
         _solrCollection = GetIndexProcessor().GetOrCreateCollection(_solrMapping);
      }

      public override int FlushRemoteContent(ref StringBuilder trace)
      {
         try
         {
            // Removes the collection itself, not just its documents, and returns 1 when no
            // exception is raised; failures are logged and rethrown.
            this.GetIndexProcessor().DeleteCollection();
            return 1;
         }
         catch (Exception ex)
         {
            _logger.Error("FlushRemoteContent failed", ex);
            throw;
         }
      }

      protected override ISolrIndexProcessor GetIndexProcessor()
      {
         // A new processor and connection are built on every call from the current fields, so the
         // collection name stored by Init is used by later calls.
         return new SolrIndexCloudProcessor(new SolrCommunication(_solrAddress, _userId, _userPassword, _timeout), _solrCollection, _solrConfigName);
      }



   }//class

}
