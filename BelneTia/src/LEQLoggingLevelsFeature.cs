/*
 * Builds a map from level names such as "LA" to that weighting's LEQ_average, LF and LEQ_current
 * values, each formatted through DBLevel. The filter arguments and running flag go to
 * LevelName.GetFilteredWeights with three frequency weightings, and each selected weighting costs
 * one device round trip. A weighting whose reply fails the checks is left out without error, so
 * the map can be empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        /// <summary>
        /// One request per frequency weighting, EQ only. The first value must echo the requested
        /// weighting and the three levels come in tenths of dB.
        /// </summary>
        private class LEQLoggingLevelsFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_LOGGING_LEVELS = 0x3030;
            public object GetResults(IEnumerable<String> args, bool running)
            {

                Dictionary<string, object> results = new();

                // EQ is never instant, so these levels are requested whether or not a measurement
                // runs. Filters that name only other time weightings, such as "LF" alone, select
                // nothing and leave the result empty.
                IEnumerable<LevelName> levels = LevelName.GetFilteredWeights(args, 3, running).Where(level => level.TimeWeightIndex == 0).GroupBy(key => key.FreqWeightIndex).Select(level => level.FirstOrDefault()).Where(level => level != null);
                foreach (LevelName level in levels)
                {
                    short frequencyWeight = (short)level.FreqWeightIndex;
                    short[] requestArgs = new short[] { frequencyWeight };

                    short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_LOGGING_LEVELS, requestArgs).ToArray();
                    
                    if (valueSet != null && valueSet.Length >= 4 && (valueSet[0] == frequencyWeight))
                    {
                        Dictionary<string, string> levelResult = new Dictionary<string, string>();

                        // A raw 653 becomes 65.3 before DBLevel formats it.
                        levelResult["LEQ_average"] = new DBLevel(valueSet[1] * 0.1f).ToString();
                        levelResult["LF"] = new DBLevel(valueSet[2] * 0.1f).ToString();
                        levelResult["LEQ_current"] = new DBLevel(valueSet[3] * 0.1f).ToString();
                        // Frequency weightings 0 to 2 give the keys "LA", "LC" and "LZ", so each
                        // weighting has its own entry.
                        results["L" + level.FreqWeightName] = levelResult;
                    }

                }

                return (results);
            }
        public string MeasurementName => "levels";

            public string FormatInfo => " for the measured levels grouped by frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
