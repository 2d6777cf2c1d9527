/*
 * Fetches a band spectrum for each level with bands picked by the filters, one request per level,
 * and labels the bands with GetISOFrequencyName. The number of bands returned decides the labels,
 * and only the counts GetISOFrequency handles (10, 30, 31, 60, 120) get distinct names. A reply
 * counts only when it echoes both requested weightings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class RTAFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_RTA_SPECTRUM = 0x3032;

            public object GetResults(IEnumerable<String> args, bool running)
            {

                IEnumerable<LevelName> levels = LevelName.GetFilteredWeights(args, 3, running).Where(level => level.HasBands);
                Dictionary<string, object> spectrumData = new();

                foreach (LevelName level in levels)
                {
                    short frequencyWeight = (short)level.FreqWeightIndex;
                    short timeWeight = (short)level.TimeWeightIndex;
                    // The first three reply values are the echo; only the two weightings are
                    // compared.
                    short[] requestArgs = new short[] { frequencyWeight, timeWeight, 1 };

                    short[] levelSpectrum = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_RTA_SPECTRUM, requestArgs).ToArray();

                    if (levelSpectrum.Length > 3 && (requestArgs[0] == levelSpectrum[0]) && (requestArgs[1] == levelSpectrum[1]))
                    {
                        Dictionary<String, String> typeSpectrum = new Dictionary<string, string>();

                        String[] valueStrings = levelSpectrum.Skip(3).Select(level => new DBLevel(level * 0.1f).ToString()).ToArray();


                        for (int index = 0; index < valueStrings.Length; index++)
                        {
                            // Label from the band position and the total band count of this reply,
                            // e.g. position 0 of 10 bands.
                            string name = GetISOFrequencyName(index, valueStrings.Length);
                            typeSpectrum[name] = valueStrings[index];
                        }

                        spectrumData.Add(level.Name, typeSpectrum);
                    }
                }
                
                return spectrumData;
            }

            public string MeasurementName => "rta";

            public string FormatInfo => " grouped by time and frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
