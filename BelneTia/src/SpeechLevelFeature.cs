/*
 * Fetches speech level data in one request and returns text for the speech, LAEQ and background
 * levels plus a percentage. The filters and running flag are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        /// <summary>
        /// Levels come in tenths of dB and the percentage as a whole number.
        /// </summary>
        private class SpeechLevelFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_SPEECH_LEVEL_DATA = 0x3021;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, String> valueMap = new Dictionary<string, string>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_SPEECH_LEVEL_DATA).ToArray();
                // Fewer than four values return an empty map instead of an error.
                if (valueSet.Length >= 4)
                {
                    // A raw 587 becomes 58.7 before DBLevel formats it.
                    valueMap["speech"] = new DBLevel(valueSet[0] * 0.1f).ToString();
                    valueMap["LAEQ"] = new DBLevel(valueSet[1] * 0.1f).ToString();
                    valueMap["background"] = new DBLevel(valueSet[2] * 0.1f).ToString();
                    // The percentage is used as sent, so 87 gives "87 %".
                    valueMap["percentage"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} %", valueSet[3]);
                }

                return valueMap;
            }

            public string MeasurementName => "speechlevel";

            public string FormatInfo => "";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
