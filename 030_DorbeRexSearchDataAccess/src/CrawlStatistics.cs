/*
 * Counts crawled documents by outcome (errors, warnings, neither) and derives caption and percent
 * strings from those counts. Each percent is a share of the sum of the three counts, formatted by
 * DoubleToPercentString; the derived strings and the queue counters are left out of XML
 * serialization.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace DorbeRex.Search.DataAccess
{
	public class CrawlStatistics
	{
        public int DocumentsWithErrors { get; set; }

        [XmlIgnore]
        public string DocumentsWithErrorsCaption => GetCaption(DocumentsWithErrors);

        [XmlIgnore]
        public string DocumentsWithErrorsPercent => DoubleToPercentString(GetPercent(DocumentsWithErrors));

        public int DocumentsWithWarnings { get; set; }

        [XmlIgnore]
        public string DocumentsWithWarningsCaption => GetCaption(DocumentsWithWarnings);

        [XmlIgnore]
        public string DocumentsWithWarningsPercent => DoubleToPercentString(GetPercent(DocumentsWithWarnings));

        public int DocumentsWithoutMessages { get; set; }

        [XmlIgnore]
        public string DocumentsWithoutMessagesCaption => GetCaption(DocumentsWithoutMessages);

        [XmlIgnore]
        public string DocumentsWithoutMessagesPercent => DoubleToPercentString(GetPercent(DocumentsWithoutMessages));

        [XmlIgnore]
        public int TotalItemsInQueue { get; set; }
        [XmlIgnore]
        public int ProcessedItemsInQueue { get; set; }

        private string GetCaption(int count)
        {
            // With en-US formatting, 1234 error documents out of 4000 in total give "1,234
            // (30.85%)".
            return count.ToString("n0") + " (" + DoubleToPercentString(GetPercent(count)) + "%)";
        }

        private double GetPercent(int count)
        {
            var total = DocumentsWithErrors + DocumentsWithWarnings + DocumentsWithoutMessages;
            // With no documents the share is 0 instead of a division by zero.
            if (total == 0)
                return 0;
            return (double)count / total;
        }

        private string DoubleToPercentString(double val)
        {
            if (val == 0)
            {
                return "0";
            }
            var strVal = val.ToString("P").TrimEnd('%');
            if (!strVal.Contains('.'))
                return strVal;
            // Zeros are trimmed only after a '.' is found: "50.00" becomes "50" and "100.00"
            // becomes "100". Text without '.', as in cultures with a decimal comma, is returned
            // unchanged.
            return strVal.TrimEnd('0').TrimEnd('.');
        }
    }
}
