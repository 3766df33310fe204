// Stand-in for the analytics service, which is not available here: it sends nothing.
namespace KoalaSolver
{
    public static class Analytics
    {
        public static void TrackSimulation(string eventName, string appEnv, string hostVersion, string appVersion)
        {
        }
    }
}
