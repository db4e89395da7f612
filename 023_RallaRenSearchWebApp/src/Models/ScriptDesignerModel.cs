/*
 * Request and output shapes for the script designer. The request picks a connection, a groups
 * flag, optional script and filter text and a top-items count; the output adds raw and scripted
 * data text and an identity total to a compile response.
 */
namespace RallaRen.Search.WebApp.Models
{
    public class ScriptDesignerRequestModel
    {
        public int ConnectionId { get; set; }
        public bool GetGroups { get; set; }
        public bool IsScripted { get; set; }
        public string ScriptText { get; set; }
        public string FilterText { get; set; }
        public int TopItemsNumber { get; set; }
    }

    public class ScriptOutputModel: CompileScriptResponse
    {
        public string DataOutput { get; set; }
        public string ScriptedDataOutput { get; set; }
        public int TotalIdentities { get; set; }
    }
}
