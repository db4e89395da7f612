/*
 * Builds a scope id string from a job type and an optional parent item id; without a parent id the
 * result is just the type name.
 */
using DorbeRex.Search.DataAccess;

namespace RallaRen.Search.Jobs
{
    public class JobScopeIdBuilder
    {
        public JobScopeIdBuilder(JobType jobType, int? jobParentItemId)
        {
            JobType = jobType;
            JobParentItemId = jobParentItemId;
        }

        public JobType JobType { get; set; }
        public int? JobParentItemId { get; set; }

        public override string ToString()
        {
            if (!this.JobParentItemId.HasValue)
            {
                return this.JobType.ToString();
            }
            // A parent id of 7 appends "-7" to the type's name.
            return this.JobType.ToString() + "-" + this.JobParentItemId.ToString();
        }
    }
}
