/*
 * Holds measurement options: an app-only flag and a time limit.
 */
namespace BelneTia
{
    public class AppSettings
    {
        public bool MeasurementAppsOnly { get; }
        public int MeasurementTimeLimit { get; }
    }
}
