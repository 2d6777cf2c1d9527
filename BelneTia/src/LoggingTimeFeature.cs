/*
 * Reads the time of the last logged result as three values and formats each with two digits; e.g.
 * 1, 5 and 9 give "01:05:09". Fewer than three values give an empty map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class LoggingTimeFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_LOGGING_TIME = 0x3021;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, String> valueMap = new Dictionary<string, string>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_LOGGING_TIME).ToArray();
                if (valueSet.Length >= 3)
                {
                    valueMap["time"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", valueSet[0], valueSet[1], valueSet[2]);
                }

                return valueMap;
            }

           
            public string MeasurementName => "timestamp";

            public string FormatInfo => " related to the last logged result";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
