namespace TeldeTec;

// What net48 lacks and no package gives: Math.Clamp and the .NET 6+ WinForms start-up calls.
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Compat
{
    extension(Math)
    {
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    }
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode m) => true; // no per-process DPI modes before .NET Core
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize() { Application.SetHighDpiMode(HighDpiMode.SystemAware); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
}
