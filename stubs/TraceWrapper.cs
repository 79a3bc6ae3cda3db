// Stand-in for the GoldPocket tracing library, which no registry serves.
namespace GoldPocket.Util.Tracing
{
	public static class TraceWrapper
	{
		public static void TraceInfo(string message)
		{
			System.Diagnostics.Trace.TraceInformation(message);
		}
	}
}
