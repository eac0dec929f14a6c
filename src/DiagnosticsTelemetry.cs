namespace FurnitureAnywhere
{
    // What the mod has done this session, for looking into a report. Only ever counted, never
    // sent anywhere.
    internal static class DiagnosticsTelemetry
    {
        public static int Errors;
        public static int PlacedOutside;
        public static int SentHomeTooFar;
        public static int SentHomeOnStore;
        public static int ScrapOnFurniture;
        public static int ScrapKeptOutside;
        public static bool HostSettingsReceived;
        public static string LastSurface;
    }
}
