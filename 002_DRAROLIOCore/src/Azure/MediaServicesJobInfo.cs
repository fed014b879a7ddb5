/*
 * Table row for one job: the first constructor argument becomes the partition key and the second
 * the row key, so each pair names one row.
 */
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Management.Media.Models;

namespace DRAROLIO.Core.Azure
{
    public class MediaServicesJobInfo : TableEntity
    {

        public MediaServicesJobInfo() { }

        public MediaServicesJobInfo(string aplentId, string jobId)
        {
            PartitionKey = aplentId;
            RowKey = jobId;
        }

        public string Status { get; set; }
        public int FileId { get; set; }
        public string FilePath { get; set; }
        public string Message { get; set; }
    }
}
