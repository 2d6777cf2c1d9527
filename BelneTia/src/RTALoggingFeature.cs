/*
 * Works like the RTA feature but for logged results: only EQ levels are used, and the third
 * request value is 1. Each entry holds the overall level plus the band values labelled by
 * frequency. Only the frequency weighting is checked in the reply's echo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class RTALoggingFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_RTA_LOGGING_SPECTRUM = 0x3022;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                IEnumerable<LevelName> levels = LevelName.GetFilteredWeights(args, 3, running).Where(level => level.TimeWeightIndex == 0);
                Dictionary<string, object> spectrumData = new();

                foreach (LevelName level in levels)
                {
                    short frequencyWeight = (short)level.FreqWeightIndex;
                    // Time weighting is always sent as 0, matching the EQ-only filter.
                    short[] requestArgs = new short[] {frequencyWeight, 0, 1};

                    short[] levelSpectrum = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_RTA_LOGGING_SPECTRUM, requestArgs).ToArray();

                    if (levelSpectrum.Length > 3 && (requestArgs[0] == levelSpectrum[0]))
                    {
                        Dictionary<string, object> typeSpectrum = new Dictionary<string, object>();
                        Dictionary<String, String> bandValues = new();

                        String[] valueStrings = levelSpectrum.Skip(3).Select(level => new DBLevel(level * 0.1f).ToString()).ToArray();


                        for (int index = 0; index < valueStrings.Length; index++)
                        {
                            string name = GetISOFrequencyName(index, valueStrings.Length);
                            bandValues[name] = valueStrings[index];
                        }

                        // The reply's second value is read as the overall level in tenths of a dB.
                        typeSpectrum.Add("overall", new DBLevel(levelSpectrum[1] * 0.1f).ToString());
                        typeSpectrum.Add("bands", bandValues);
                        spectrumData.Add(level.Name, typeSpectrum);
                    }
                }

                return spectrumData;
            }

            public string MeasurementName => "leq";

            public string FormatInfo => " grouped by frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
