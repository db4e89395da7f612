/*
 * Supplies datasets to the search service by calling an external connector service, through a
 * dataset connector built from the connection's service path. Init and DeserializeServiceValues
 * read the discovery info, the selected data stores and the connection info from XML stored on the
 * connection item into instance fields. DoGetDataSet relies on those fields, so Init must run
 * before it. DoGetDataSet merges the request parameters with stored advanced parameters, may add a
 * content filter, and returns the connector's dataset after error checks and date normalization.
 * GenMeta fetches a sample dataset in a similar way and turns it into metadata properties.
 */
namespace DorbeRex.Search.Service
{
  using System;
  using System.Data;
  using System.Collections;
  using System.Collections.Generic;
  using DorbeRex.Toolkit.Common;
  using DorbeRex.Search.Common;
  using DorbeRex.Search.DataAccess;
  using System.Data.SqlTypes;
  using System.Collections.Specialized;
  using DorbeRex.Search.Logging;
  using System.Linq;
  using ConnectorServiceInterfaces = DorbeRex.Search.Service.Interfaces.V4;
  using DorbeRex.Search.Service.Interfaces;

  public class DSServiceSource : iDatasetSource
  {
    /// <summary>
    /// Data store descriptors keyed by their Id and filled by DeserializeServiceValues. The table
    /// is never cleared, so repeated calls add to it, and a repeated Id keeps the last descriptor
    /// written.
    /// </summary>
    Hashtable DataStoresHT = Hashtable.Synchronized(new Hashtable());

    ConnectorServiceInterfaces.DataStoreInfoReturn DataStores;
    ConnectorServiceInterfaces.ConnectionInfo ConnInfo;
    ConnectorServiceInterfaces.DSDiscoveryInfo DiscInfo;


    /// <summary>
    /// Holds the sample dataset fetched by GenMeta. Each call overwrites it.
    /// </summary>
    DataSet sampleDS;

    static ILogger m_Logger = LogManager.GetLogger(typeof(DSServiceSource));

    public DSServiceSource()
    {
    }

    /// <summary>
    /// This is called everytime a DataSetSource is created
    /// This will load the meta data and all the needed XML from the ConnectionItem
    /// since we don't have access to the DAL
    /// </summary>
    public override void Init(DsConnectionItem dsConnectionItem, DsContentItem dsContentItem, int source, Dictionary<string, DatasetMappingParameterValue> mappingParams)
    {
      base.Init(dsConnectionItem, dsContentItem, source, mappingParams);
      // Runs after base.Init so that base.ConnectionItem is already set. The cast uses as, so a
      // connection item of another type reaches DeserializeServiceValues as null.
      this.DeserializeServiceValues(base.ConnectionItem as WsDatasetConnectionItem);
    }
    private ConnectorServiceInterfaces.TraceLevel GetTraceLevel()
    {
      // Maps the current logging level to the connector's trace setting. Debug, Trace and Info ask
      // for Trace output; Fatal, Error, Warn and any unlisted level ask for Error.
      switch (LoggingContext.Current.LogLevel)
      {
        case LogLevel.Debug:
        case LogLevel.Trace:
          return ConnectorServiceInterfaces.TraceLevel.Trace;
        case LogLevel.Info:
          return ConnectorServiceInterfaces.TraceLevel.Trace;
        case LogLevel.Fatal:
        case LogLevel.Error:
        case LogLevel.Warn:
          return ConnectorServiceInterfaces.TraceLevel.Error;
        default:
          m_Logger.Warn(string.Format("Unknown log level '{0}', defaulting to Trace.", LoggingContext.Current.LogLevel));
          return ConnectorServiceInterfaces.TraceLevel.Error;
      }
    }

    /// <summary>
    /// This is called by the base DSBase class when an gadget needs a dataset
    /// this is the meat of the  DatasetConnector. This is where you call out
    /// web services or go pull the Dataset from custom apps.  However this
    /// class gets the dataset we need to provide it to the gadget.
    /// </summary>
    public override DataSet DoGetDataSet(NameValueCollection parameters)
    {

      List<ConnectorServiceInterfaces.CustomPair> OtherParams = new List<ConnectorServiceInterfaces.CustomPair>();

      // Each incoming parameter becomes a string pair. For parameters a=1 and b=2 plus three
      // stored advanced values, the connector receives five pairs, with the request values first.
      foreach (string k in parameters.Keys)
      {
        ConnectorServiceInterfaces.StringPair tmpSP = new ConnectorServiceInterfaces.StringPair(k, parameters[k]);
        OtherParams.Add(tmpSP);
      }

      DataSet returnDS = new DataSet();
      ConnectorServiceInterfaces.DataSetReturn dsRet = null;

      ParametersValue advparams = string.IsNullOrEmpty(base.DataSetItem.DSContentParamsXML) ? null : (ParametersValue)CommonFunctions.DeSerialize(base.DataSetItem.DSContentParamsXML, typeof(ParametersValue));
      if (advparams != null)
        OtherParams.AddRange(advparams.Values.ToArray());

      string contentFilter = null;
      // A content filter is sent only when the content item is a web service item and the
      // discovery info loaded in Init reports filter support. The value comes from the custom
      // parameter keyed ContentFilter-TextBox-1, and the dictionary indexer requires that key to
      // be present.
      if (base.DataSetItem is WsDatasetContentItem && DiscInfo.ContentFilter)
      {
        var customizations = ((WsDatasetContentItem)base.DataSetItem);

        var key = ConnectorServiceInterfaces.CustomParamCategory.ContentFilter.ToString() + "-" + "TextBox-1";
        contentFilter = ((Dictionary<string, object>)customizations.CustomParameterValues)[key].ToString();

      }

      var connector = ConnectorFactory.CreateDatasetConnector<ConnectorServiceInterfaces.IDatasetConnector>(((WsDatasetConnectionItem)base.ConnectionItem).ServicePath);

      dsRet = connector.ItemDataset(ConnInfo, contentFilter, OtherParams.ToArray(), this.GetTraceLevel());

      // A service-reported error and an empty result both become exceptions that carry the trace
      // info, so callers never receive a dataset without tables.
      if (dsRet.Error == true)
      {
        throw new ApplicationException("Webservice Error:" + dsRet.ErrorMsg + ":" + CommonMethods.MyToString(dsRet.TraceInfo));
      }

      if (dsRet.Data == null || dsRet.Data.Tables.Count == 0)
      {
        throw new ApplicationException("Invalid Dataset:" + CommonMethods.MyToString(dsRet.TraceInfo));
      }

      if (dsRet.TraceInfo != null)
        m_Logger.Trace(dsRet.TraceInfo);

      returnDS = dsRet.Data;

      ResultSetUtilities.NormalizeDateTimeValuesForWebServiceDatasetSource(returnDS);

      return returnDS;
    }

    /// <summary>
    /// Reloads the content item by its numeric id (int.Parse throws on non-numeric text) and
    /// refreshes the connection fields. It then requests a sample using a locally built connection
    /// info and the content filter, always at Error trace level.
    /// </summary>
    public override DSMetaPropertiesCollection GenMeta(string tcontentId, DsConnectionItem lmc, bool createManaged, DsContentItem dsContentItem, DSMetaPropertiesCollection existingMeta, IDalServiceFactory dalServiceFactory)
    {
      IDsContentService<WsDatasetContentItem> dss = dalServiceFactory.GetWsDsContentService();
      WsDatasetContentItem contentItem = dss.Get(int.Parse(tcontentId));
      var connection = lmc as WsDatasetConnectionItem;
      ConnectorServiceInterfaces.ConnectionInfo ConnInfo = CommonServiceMethods.GetConnectionInfo(lmc);
      this.DeserializeServiceValues(connection);

      ConnectorServiceInterfaces.CustomPair[] tmpOP = new ConnectorServiceInterfaces.CustomPair[0];


      ParametersValue advparams = string.IsNullOrEmpty(contentItem.DSContentParamsXML) ? null : (ParametersValue)CommonFunctions.DeSerialize(contentItem.DSContentParamsXML, typeof(ParametersValue));
      if (advparams != null)
        tmpOP = advparams.Values.ToArray();




      string Key = "ContentFilter-TextBox-1";

      var connector = ConnectorFactory.CreateDatasetConnector<ConnectorServiceInterfaces.IDatasetConnector>(connection.ServicePath);

      ConnectorServiceInterfaces.DataSetReturn dsRet = connector.SampleDataset(ConnInfo, ((Dictionary<string, object>)contentItem.CustomParameterValues)[Key].ToString(), ConnectorServiceInterfaces.TraceLevel.Error);
      if (dsRet.Error == true)
      {
        throw new ApplicationException("Webservice Error:" + dsRet.ErrorMsg);
      }

      if (dsRet.Data == null || dsRet.Data.Tables.Count == 0)
      {
        throw new ApplicationException("Invalid Dataset:");
      }

      sampleDS = dsRet.Data;
      return CommonMethods.GenDSMeta(tcontentId, sampleDS, createManaged, dsContentItem, existingMeta, dalServiceFactory);
    }

    public void DeserializeServiceValues(WsDatasetConnectionItem lmc)
    {
      // Discovery info is parsed first because its DataStores flag decides whether the stored data
      // store list is read.
      this.DiscInfo = (ConnectorServiceInterfaces.DSDiscoveryInfo)CommonFunctions.DeSerialize(CommonMethods.MyToString(lmc.WsDiscoveryXml), typeof(ConnectorServiceInterfaces.DSDiscoveryInfo));

      // The list is read only when the stored text is non-empty and discovery reports data store
      // support. Otherwise DataStores keeps its previous value.
      if (CommonMethods.MyToString(lmc.WSDataStoreValue) != "" && this.DiscInfo.DataStores == true)
      {
        this.DataStores = (ConnectorServiceInterfaces.DataStoreInfoReturn)CommonFunctions.DeSerialize(CommonMethods.MyToString(lmc.WSDataStoreValue), typeof(ConnectorServiceInterfaces.DataStoreInfoReturn));
        if (DataStores.DataStores != null)
        {
          for (int i = 0; i < DataStores.DataStores.Length; i++)
            this.DataStoresHT[DataStores.DataStores[i].Id] = DataStores.DataStores[i];
        }
      }

      // Connection info is rebuilt on every call, whichever branch ran above.
      ConnInfo = CommonServiceMethods.GetConnectionInfo(lmc);
    }
  }
}
