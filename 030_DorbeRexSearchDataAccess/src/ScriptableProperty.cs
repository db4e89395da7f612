/*
 * Holds either a column name or script text, with a flag saying which one applies. It can also be
 * parsed from ";#"-separated text.
 */
using System;

namespace DorbeRex.Search.DataAccess
{
	public class ScriptableProperty
	{
		public const string delimiter = ";#";
		public ScriptableProperty()
		{
		}

		/// <summary>
		/// Part 0 becomes Column, part 1 is skipped, part 2 becomes ScriptText and part 3 is parsed
		/// with Convert.ToBoolean. For example, "ColA;#x;#;#False" gives Column "ColA", an empty
		/// script and false. Fewer than four parts throws IndexOutOfRangeException.
		/// </summary>
		public ScriptableProperty(string value)
		{
			string[] propertycollection = value.Split(new string[] { delimiter }, StringSplitOptions.None);
			Column = propertycollection[0].Trim();
			ScriptText = propertycollection[2].Trim();
			IsValueScripted = Convert.ToBoolean(propertycollection[3].Trim());
		}
		public bool IsValueScripted { get; set; }
		public string Column { get; set; }
		public string ScriptText { get; set; }
	}
}
