using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class PercentilesFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_PERCENTILES = 0x3020;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                IEnumerable<LevelName> levels = LevelName.GetFilteredWeights(args, 3, true).Where(level => level.HasPercentiles);
                Dictionary<string, object> results = new();

                foreach (LevelName level in levels)
                {
                    short frequencyWeight = (short)level.FreqWeightIndex;
                    short timeWeight = (short)level.TimeWeightIndex;
                    short[] requestArgs = new short[] { frequencyWeight, timeWeight };

                    short[] levelSpectrum = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_PERCENTILES, requestArgs).ToArray();

                    if (levelSpectrum.Length > 2 && (requestArgs[0] == levelSpectrum[0]) && (requestArgs[1] == levelSpectrum[1]))
                    {
                        Dictionary<String, String> typeSpectrum = new Dictionary<string, string>();

                        // The values after the two echoed ones are the percentiles in LevelName
                        // order; e.g. the first is labelled "L0" and the third "L5".
                        String[] valueStrings = levelSpectrum.Skip(2).Select(level => new DBLevel(level * 0.1f).ToString()).ToArray();


                        for (int index = 0; (index < valueStrings.Length); index++)
                        {
                            LevelName percentileLevel = new LevelName(frequencyWeight, timeWeight, index);
                            // Values beyond the last percentile label are dropped.
                            if (percentileLevel.PercentileName.Length > 0) {
                                typeSpectrum["L" + percentileLevel.PercentileName] = valueStrings[index];
                            }
                        }

                        // Keyed by level name, e.g. "LAF".
                        results.Add(level.Name, typeSpectrum);
                    }
                }
                return results;
            }
            public string MeasurementName => "percentiles";

            public string FormatInfo => " grouped by time and frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
