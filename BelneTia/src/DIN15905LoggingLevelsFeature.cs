/*
 * Reads three logged levels in one request and returns them as formatted dB strings keyed by name.
 * The reply must hold at least four values and its first must be 0, echoing the request argument.
 * Otherwise the result is an empty dictionary.
 */
using BelneTia.RemoteControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private enum WarningLightStatus
        {
            UNKNOWN = -1,
            GREEN = 0,
            YELLOW = 1,
            RED = 2
        }

        private class DIN15905LoggingLevelsFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_LOGGING_LEVELS = 0x3030;
            public object GetResults(IEnumerable<String> args, bool running)
            {

                Dictionary<string, object> results = new();

                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_LOGGING_LEVELS, new short[] { 0 }).ToArray();

                if (valueSet != null && valueSet.Length >= 4 && (valueSet[0] == 0))
                {
                    // Values arrive in tenths of a dB; e.g. 943 becomes "94.3".
                    results["LAEQ30min"] = new DBLevel(valueSet[1] * 0.1f).ToString();
                    results["LAF"] = new DBLevel(valueSet[2] * 0.1f).ToString();
                    results["LAEQ5sec"] = new DBLevel(valueSet[3] * 0.1f).ToString();
                }
 
                return (results);
            }
            public string MeasurementName => "levels";

            public string FormatInfo => " for the measured levels grouped by frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
