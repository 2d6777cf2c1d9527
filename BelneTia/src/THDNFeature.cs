/*
 * Fetches one result from the device and returns two nested maps, THD_R and THD_F, each with a dB
 * level and a percentage, plus the output level in dBU. Values are read by position: indices 0 and
 * 1 feed THD_R, indices 2 and 3 feed THD_F, and index 4 gives the output level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        /// <summary>
        /// The THD levels and percentages come in tenths. The output level is used unscaled.
        /// </summary>
        private class THDNFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_THD_N_RESULT = 0x3020;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, object> valueMap = new Dictionary<String, object>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_THD_N_RESULT).ToArray();
                // Fewer than five values give an empty map.
                if (valueSet.Length >= 5)
                {
                    Dictionary<String, String> valueMapRMS = new Dictionary<String, String>();
                    Dictionary<String, String> valueMapFundamental = new Dictionary<String, String>();

                    valueMapRMS["level"] = new DBLevel(valueSet[0] * 0.1f).ToString() + " dB";
                    // Percentages are shown with one or two decimals in invariant culture, so a
                    // raw 5 gives "0.5 %".
                    valueMapRMS["percentage"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#} %", valueSet[1] * 0.1);
                    valueMapFundamental["level"] = new DBLevel(valueSet[2] * 0.1f).ToString() + " dB";
                    valueMapFundamental["percentage"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#} %", valueSet[3] * 0.1);

                    valueMap["THD_R"] = valueMapRMS;
                    valueMap["THD_F"] = valueMapFundamental;
                    // Unlike the other values this one is not multiplied by 0.1, so a raw 4 is
                    // passed to DBLevel as 4 and " dBU" is appended.
                    valueMap["outputLevel"] = new DBLevel(valueSet[4]).ToString() + " dBU";
                }
                return valueMap;
            }

            public string MeasurementName => "THDN";

            public string FormatInfo => "";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
