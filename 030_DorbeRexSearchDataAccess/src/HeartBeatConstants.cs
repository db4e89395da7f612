/*
 * Heartbeat timing in seconds: database updates every 4, in-memory every 1, standby grace 10.
 */
namespace DorbeRex.Search.DataAccess
{
	public static class HeartBeatConstants
	{
		public const int DatabaseHeartbeatUpdateIntervalInSeconds = 4;
		public const int InMemoryHeartbeatUpdateIntervalInSeconds = 1;
		public const int StandByGraceTimeInSeconds = 10;
	}
}
