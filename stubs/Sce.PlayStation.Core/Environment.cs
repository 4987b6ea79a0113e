// Stand-in for the PSM runtime's environment (Sce.PlayStation.Core.Environment), written from PSSCommon's own calls.
// The language comes from the machine's culture; there are no system events to check.
using System.Globalization;

namespace Sce.PlayStation.Core.Environment
{
	public static class SystemParameters
	{
		public static float DisplayDpiX { get { return 220.0f; } }
		public static float DisplayDpiY { get { return 220.0f; } }
		public static string Language { get { return CultureInfo.CurrentCulture.Name; } }
	}

	public static class SystemEvents
	{
		public static void CheckEvents() { }
	}
}
