/*
 * Generates metadata column records for one dataset and stores them. The callback loads the
 * dataset and its connection, and maps the connection type to a handler class name. GetDataSetType
 * creates that class by reflection, and the handler produces the property list. Each property
 * whose column is not yet stored is saved. Then the dataset's AvailableColumns is rewritten from
 * the existing and newly saved column names, and the dataset is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorbeRex.Search.Common;
using DorbeRex.Search.Common.TargetSystems;
using DorbeRex.Search.DataAccess;
using DorbeRex.Search.Logging;

namespace RallaRen.Search.JobFramework.BackgroundTasks
{
    public class GenerateDatasetMetadataTask : BackgroundTask
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(GenerateDatasetMetadataTask));
        private readonly IDalServiceFactory _dalServiceFactory;
        private double _progress = 0;

        public GenerateDatasetMetadataTask(IDalServiceFactory dalServiceFactory, int datasetId, TargetSystemMetadataGenerationSettings targetSystemSettings)
        {
            _dalServiceFactory = dalServiceFactory;
            DatasetId = datasetId;
            TargetSystemSettings = targetSystemSettings;
        }

        public int DatasetId { get; set; }
        public TargetSystemMetadataGenerationSettings TargetSystemSettings { get; set; }

        protected override void TaskCallback()
        {
            IDsContentService<DsContentItem> dsContentService = _dalServiceFactory.GetDsContentService();
            IDatasetMetadataPropertyService dsPropertyService = _dalServiceFactory.GetDatasetMetadataPropertyService(); 
            DsContentItem dsItem = dsContentService.Get(DatasetId);

            DsConnectionItem connection = _dalServiceFactory.GetDsConnectionService().Get(dsItem.DatasetConnectionId);
            string handler = CommonMethods.GetHandlerClass(connection.Type);

            iDatasetSource dataSource = GetDataSetType(handler);
            var prop = new DSMetaPropertiesCollection();
            // GenMeta receives the dataset id as text, the connection, the settings'
            // CreateTargetSystemProperties flag, the dataset row, an empty properties collection
            // and the DAL factory. Its result is the list of properties to persist.
            var ps = dataSource.GenMeta(DatasetId.ToString(), connection, TargetSystemSettings.CreateTargetSystemProperties, dsItem, prop, _dalServiceFactory);
            var existingColumns = dsPropertyService.GetAllMetadataByDatasetId(DatasetId);
            // Column names are compared with surrounding square brackets trimmed and case ignored,
            // so "[Title]" and "title" are the same column. The set starts with the stored columns
            // and grows as columns are saved, which also skips repeated columns within ps.
            var newColumns = new HashSet<string>(existingColumns.Select(x => x.Value.Column.Trim('[', ']')), StringComparer.InvariantCultureIgnoreCase);
            IDatasetMetadataPropertyService propMetaService = _dalServiceFactory.GetDatasetMetadataPropertyService();
            
            for (int i = 0; i < ps.Count; i++)
            {
                ps[i].DatasetId = DatasetId;
                var originalProperty = ps[i].Column;

                // A failure on one property is logged and the loop moves on. That column is then
                // neither added to the set nor to AvailableColumns.
                try { 
                    if (!newColumns.Contains(ps[i].Column.Trim('[', ']'))){
                        propMetaService.Save(ps[i]);
                        newColumns.Add(ps[i].Column.Trim('[', ']'));
                        // Progress is the loop position, not the number saved. With 4 properties,
                        // saving index 2 gives 3/4 = 0.75, and skipped entries leave the value
                        // unchanged.
                        _progress = ((double)i + 1) / ((double)ps.Count);
                        if (_progress > 1)
                        {
                            _progress = 1;
                        }
                    }
                } catch (Exception ex)
                {
                    _logger.Error(string.Format("Error generating metadata for property {0}", originalProperty), ex);
                }
            }
            // Holds the bracket-trimmed names of both the columns stored before this run and the
            // ones saved in it.
            dsItem.AvailableColumns = newColumns.ToList();
            dsContentService.Save(dsItem);

            _progress = 1;
        }

        public override double Progress { get { return _progress; } }

        /// <summary>
        /// Turns a handler class name into an instance. A name containing a public key token is
        /// split at its first comma: the part before is the class, and the rest is loaded as an
        /// assembly name. Otherwise the assembly name is everything before the last dot, so
        /// "My.Lib.Handler" loads "My.Lib" and creates "My.Lib.Handler". Type lookup in
        /// CreateInstance ignores case.
        /// </summary>
        private iDatasetSource GetDataSetType(string fullClassName)
        {
            // Lower-casing first makes the token test case-insensitive.
            if (fullClassName.ToLower().Contains("publickeytoken="))
            {
                //Assembly identifyer with version and public key, must load the assembly explicitly
                string strAssembly = fullClassName.Substring(fullClassName.IndexOf(",") + 1);
                string strFullClassName = fullClassName.Substring(0, fullClassName.IndexOf(","));

                Assembly assembly = Assembly.Load(strAssembly);
                if (assembly == null) throw new ApplicationException("Unable to load assembly" + strAssembly);

                iDatasetSource datasetSource = (iDatasetSource)assembly.CreateInstance(strFullClassName, true);

                return datasetSource;
            }
            else
            {
                //Assembly identifier without version and public key, supposed to be in bin folder
                string strPartialAssemblyName = fullClassName.Substring(0, fullClassName.LastIndexOf("."));

                Assembly assembly = Assembly.LoadWithPartialName(strPartialAssemblyName);
                if (assembly == null) throw new ApplicationException("Unable to load assembly" + strPartialAssemblyName);

                iDatasetSource datasetSource = (iDatasetSource)assembly.CreateInstance(fullClassName, true);

                return datasetSource;
            }
        }
    }
}
