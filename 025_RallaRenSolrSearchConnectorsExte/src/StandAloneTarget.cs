/*
 * Connects the crawl pipeline to a Solr server through a SolrIndexStandAloneProcessor, using a
 * fixed configuration file name and schema name instead of a user-chosen configuration. The
 * constructor reads the address and timeout and then immediately gets or creates the collection
 * with the current mapping. Init repeats that step and keeps the returned collection name. Each
 * operation builds a new processor from the fields. Flushing keeps the collection and posts a
 * single match-all delete instead of dropping it.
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
using System.Collections.Generic;
using System.Text;

namespace RallaRen.SolrSearch.ConnectorsExtension
{
   public class StandAloneTarget : Target
   {
      private readonly ILogger _logger = LogManager.GetLogger(typeof(StandAloneTarget));
      ////solr specific
      private string _solrAddress = "";
      private string _solrCollection = "";
      /// <summary>
      /// The configuration and schema names are fixed values handed to the processor; the discovery
      /// info below offers no parameter to change them.
      /// </summary>
      private string _solrConfigName = @"solrconfig.xml";
      private string _solrSchemaName = @"managed-schema";
      private string _userId = "";
      private string _userPassword = "";
      private int _timeout = 30000;
      private string _configurationFolder = "";
      private string _serverFolder = "";
      /// <summary>
      /// Public and true by default; it is passed as the last processor argument on every call.
      /// </summary>
      public bool _manuallyCreatedIndex = true;

      public StandAloneTarget(ContentItem contentItem, IDalServiceFactory dalServiceFactory) : base(contentItem, dalServiceFactory)
      {
         try
         {
            _userId = !string.IsNullOrEmpty(Login) ? Login : string.Empty;
            _userPassword = !string.IsNullOrEmpty(Password) ? Password : string.Empty;

            if (string.IsNullOrEmpty(CustomFields.customText1))
            {
               throw new Exception("[Init] Solr Address was not provided");
            }

            _solrAddress = CustomFields.customText1.Trim().TrimEnd('/');
            _solrCollection = contentItem.TargetIndex;

            // Whole seconds become milliseconds, e.g. "60" gives 60000; text that does not parse
            // falls back to 30000.
            if (!string.IsNullOrEmpty(CustomFields.customText4))
            {
               int timeoutSeconds;
               if (int.TryParse(CustomFields.customText4, out timeoutSeconds))
                  _timeout = timeoutSeconds * 1000;
               else
                  _timeout = 30000;
            }
            _solrCollection = contentItem.TargetIndex;
            // Contacts the processor during construction, so any exception from getting or
            // creating the collection surfaces from the constructor. It uses _solrMapping as it
            // stands at this point. The returned name is discarded, so _solrCollection stays the
            // target index until Init runs.
            CreateCollection(contentItem.TargetIndex, _solrMapping);

         }
         catch (Exception)
         {
            throw;
         }
      }

      public override iDestinationUIDiscoveryInfo GetUIDiscoveryInfo()
      {
         // Only the address and timeout parameters are offered, and allowNativeOption is true here
         // while the cloud target sets it false.
         iDestinationUIDiscoveryInfo iduid = new iDestinationUIDiscoveryInfo
         {
            TextParam1 = true,
            TextParam1Prompt = "Solr Address",
            TextParam1Desc = "Solr Address Example: http://localhost:8983. The Solr Collection name will be computed from the content title",
            TextParam1Required = true,
            TextParam4 = true,
            TextParam4Desc = "Enter a global maximum time an connection may take for the Solr client (seconds).",
            TextParam4Prompt = "Connection timeout",
            TextParam4Required = false,
            allowEveryoneOption = false,
            allowNativeOption = true
         };

         return iduid;
      }

      public StandAloneTarget()
      {}

      public override void Init()
      {
         // Stores the collection name the processor reports, so processors built later target it.
         _solrCollection = GetIndexProcessor().GetOrCreateCollection(_solrMapping);
      }

      protected override ISolrIndexProcessor GetIndexProcessor()
      {
         // Each call builds a new connection and processor, so the queued items and the Post in
         // one method must use the same instance.
         return new SolrIndexStandAloneProcessor(new SolrCommunication(_solrAddress, _userId, _userPassword, _timeout), _solrCollection, _solrConfigName, _solrSchemaName, _serverFolder, _configurationFolder, _manuallyCreatedIndex);
      }

      public override int FlushRemoteContent(ref StringBuilder trace)
      {
         try
         {
            var indexProcessor = GetIndexProcessor();
            //a match-all query removes every item
            var deleteFlagItem = new Item();
            // The action property is keyed by the enum type's full name, the same key the content
            // methods in Target use.
            deleteFlagItem.ItemProperties.Add(new Property<SolrAction>
            {
               Name = typeof(SolrAction).ToString(),
               Value = SolrAction.Delete
            });
            deleteFlagItem.ItemProperties.Add(new Property<String>
            {
               Name = "query",
               Value = "*:*"
            });

            trace.AppendLine(String.Format("Queuing Solr Queue"));
            indexProcessor.AddItem(deleteFlagItem);
            trace.AppendLine(String.Format("Posting Solr Queue"));
            // The post status is not checked; 1 is returned whenever no exception was raised.
            PostStatus postStatus = indexProcessor.Post();
            trace.AppendLine(String.Format("Posting Complete"));

            return 1;
         }
         catch (Exception ex)
         {
            // The message goes into the caller's trace before the exception is rethrown.
            trace.AppendLine(ex.Message.ToString());
            throw ex;
         }
      }

   }//class

}//namespace
