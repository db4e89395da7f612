/*
 * Holds a serialized schedule string exactly as given, without parsing or validating it.
 */
namespace RallaRen.Search.Jobs
{
    public class JobSchedule
    {
        public JobSchedule(string serializedSchedule)
        {
            RawFormat = serializedSchedule;
        }

        public string RawFormat { get; set; }
    }
}
