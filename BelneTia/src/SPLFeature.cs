/*
 * Reads every time-weighted level of one frequency weighting in a single request and keeps those
 * the filters ask for. The reply holds the echoed weighting first, then one value per time
 * weighting in LevelName order, so LAF comes from position 2. A null reply ends the whole result
 * with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class SPLFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_SPL_LEVELS = 0x3030;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                // Grouping by frequency weighting means one request per weighting, not per level.
                IEnumerable < IGrouping<int, LevelName>> levels = LevelName.GetFilteredWeights(args, 3, running).GroupBy(key => key.FreqWeightIndex);
                Dictionary<string, String> valueMap = new Dictionary<string, string>();

                foreach (IGrouping<int, LevelName> typeLevels in levels)
                {
                    short frequencyWeight = (short)typeLevels.First().FreqWeightIndex;
                    short[] requestArgs = new short[] { frequencyWeight };

                    short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_SPL_LEVELS, requestArgs)?.ToArray();
                    if (valueSet == null)
                    {
                        return null;
                    }

                    if (valueSet.Length >= requestArgs.Length && (valueSet[0] == frequencyWeight))
                    {
                        // Levels beyond the end of the reply are left out rather than read out of
                        // range.
                        foreach (LevelName level in typeLevels.Where(level => level.TimeWeightIndex + 1 < valueSet.Length))
                        {
                            int timeWeight = level.TimeWeightIndex;
                            valueMap.Add(level.Name, new DBLevel(valueSet[timeWeight + 1] * 0.1f).ToString());
                        }
                    }
                }
                return valueMap;
            }

            public string MeasurementName => "spl";

            public string FormatInfo => "";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
