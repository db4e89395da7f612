/*
 * Exports a connection or content source by id as a string and imports such strings back.
 */
namespace DorbeRex.Search.DataAccess
{
    public interface IExportImportService
    {
        string ExportConnection(int connectionId);

        string ExportContentSource(int contentSourceId);

        void ImportConnection(string exportedConnectionAsString);

        void ImportContentSource(string exportedContentSourceAsString);
    }
}
