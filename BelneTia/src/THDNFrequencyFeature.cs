/*
 * Reads the frequency the THD+N measurement uses, joining the whole and 1/10000 parts as in the
 * frequency feature, e.g. 1000 and 5 give "1000.0005 Hz". The warning is "yes" for any positive
 * third value. Fewer than three values give an empty map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class THDNFrequencyFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_THD_N_FREQUENCY = 0x3021;
            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, String> valueMap = new Dictionary<string, string>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_THD_N_FREQUENCY).ToArray();
                if (valueSet.Length >= 3)
                {
                    valueMap["frequency"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000#} Hz", valueSet[0] + valueSet[1] / 10000f);
                    valueMap["warning"] = valueSet[2] > 0 ? "yes" : "no";
                }
                return valueMap;
            }

            public string MeasurementName => "frequency";

            public string FormatInfo => " used for the THD+N measurement";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
