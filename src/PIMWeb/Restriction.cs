/*
 * Holds a restriction string plus start and end texts, all as plain strings.
 */
namespace PIMWeb
{
	public class Restriction
	{
		public string rString;
		public string start;
		public string end;
	}
}
