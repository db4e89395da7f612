/*
 * Describes a kind of job: title, type, handler, description, and whether it may be scheduled,
 * recovered or paused.
 */
namespace DorbeRex.Search.DataAccess
{
    public class JobDefinitionItem : ItemBase
    {
        public JobDefinitionItem()
        { }

        public string Title { get; set; }

        public JobType Type { get; set; }

        public string Handler { get; set; }

        public string Description { get; set; }

        public bool IsAllowSchedule { get; set; }

        public bool Recoverable { get; set; }

        public bool Pausable { get; set; }
    }
}
