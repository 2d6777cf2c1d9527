/*
 * Reads pitch data in one request and formats the frequency, MIDI number, offset in cents,
 * fractional pitch and note name. With fewer than four values the map is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class FrequencyFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_PITCH_DATA = 0x3021;
            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, String> valueMap = new Dictionary<string, string>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_PITCH_DATA).ToArray();
                string[] notes = new string[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
                if (valueSet.Length >= 4)
                {
                    // Whole and fractional parts arrive separately; e.g. 440 and 1234 give
                    // "440.1234 Hz".
                    valueMap["frequency"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000#} Hz", valueSet[0] + valueSet[1] / 10000f);
                    valueMap["midi_number"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", valueSet[2]);
                    valueMap["offset"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#} cents", valueSet[3] * 0.1f);
                    // MIDI number plus the offset value times 0.001; e.g. 69 and 125 give
                    // "69.125", while the offset line shows the same 125 as 12.5 cents.
                    valueMap["pitch"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00#}", valueSet[2] + valueSet[3] * 0.001f);
                    // Note letter from the MIDI number modulo 12, kept non-negative by the + 12,
                    // and octave from number / 12 - 1; e.g. 69 gives "A4" and 60 gives "C4".
                    valueMap["note"] = notes[(valueSet[2] % 12 + 12) % 12] + ((valueSet[2] / 12) - 1).ToString();
                }
                return valueMap;
            }
            public string MeasurementName => "frequency";

            public string FormatInfo => " given as frequency in HZ and pitch";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
