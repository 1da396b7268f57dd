/*
 * Declares GPSScanner with no members, so it holds no behavior.
 */
using org.fentetix.cmcf.gis.gps;


namespace org.fentetix.client
{
	public class GPSScanner
	{
	}
}
