/*
 * Units for time spans, with fixed numbers from 0 to 5.
 */
namespace DorbeRex.Search.Common.DynamicUi
{
	public enum TimeUnit {

		Seconds = 0, 
		Minutes = 1,
		Hours = 2, 
		Days = 3,
		Weeks = 4,
		Months = 5
	}
}
