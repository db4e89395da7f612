namespace DorbeRex.Search.Common
{
    /// <summary>
    /// A target's answer for a batch: one ProcessResult per item sent, in the same order, and the
    /// batch's own error and trace.
    /// </summary>
    public class ProcessResultWrapper
    {
        public ProcessResult[] pr = new ProcessResult[0];
        public bool errorFlag;
        public string errorMSG;
        /// <summary>
        /// The id of the document the batch belongs to, when the target reports one.
        /// </summary>
        public string originalDocumentId;
        public string trace;
    }
}
