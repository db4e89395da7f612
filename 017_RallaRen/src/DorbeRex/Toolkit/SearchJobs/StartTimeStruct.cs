/*
 * Holds a start hour and minute; ToString pads both, so 9 and 5 print "09:05".
 */
namespace DorbeRex.Toolkit.SearchJobs
{
    public struct StartTimeStruct
    {
        public int Hour;
        public int Minute;

        public override string ToString()
        {
            return string.Format("{0:00}:{1:00}", Hour, Minute);
        }
    }
}
