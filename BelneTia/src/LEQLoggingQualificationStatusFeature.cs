/*
 * Reports a warning light for each frequency weighting picked by the filters and, where the code
 * has one, a status text. Entries are keyed by names such as "LA". Each weighting is a separate
 * request carrying its index, and the reply must echo that index before its status code is read. A
 * reply that is too short or echoes another weighting only skips that weighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {

        /// <summary>
        /// Same layout as the DIN status feature but with three status texts, so code 3 gets a
        /// warning light and no text.
        /// </summary>
        private class LEQLoggingQualificationStatusFeature : IModuleFeature, IMeasurement
        {
            /// <summary>
            /// This class reads the reply to this shared code as a weighting echo followed by a
            /// status code.
            /// </summary>
            const int MSG_RMT_GET_QUALITY_STATUS = 0x3020;

            readonly String[] StatusTexts = new string[] { "Average level below limit", "current level above limit", "Average level above limit" };

            public object GetResults(IEnumerable<String> args, bool running)
            {

                Dictionary<string, object> results = new();

                // Only time weighting 0 passes the filter, and EQ is never instant, so a stopped
                // measurement still gets its status.
                IEnumerable<LevelName> levels = LevelName.GetFilteredWeights(args, 3, running).Where(level => level.TimeWeightIndex == 0).GroupBy(key => key.FreqWeightIndex).Select(level => level.FirstOrDefault()).Where(level => level != null);
                foreach (LevelName level in levels)
                {
                    short frequencyWeight = (short)level.FreqWeightIndex;
                    short[] requestArgs = new short[] { frequencyWeight };

                    short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_QUALITY_STATUS, requestArgs).ToArray();
                    if (valueSet == null)
                    {
                        return null;
                    }

                    if (valueSet.Length >= 2 && (valueSet[0] == frequencyWeight))
                    {
                        Dictionary<string, string> valueMap = new Dictionary<string, string>();

                        // Uses the WarningLightStatus of AppHandler, since this class declares
                        // none of its own.
                        var status = (WarningLightStatus)Math.Min(2, (int)valueSet[1]);

                        // The code was clamped to at most 2 before the cast, so every code from 2
                        // upward shows the same light.
                        valueMap["warninglight"] = status.ToString();

                        // Codes 0 to 2 index the three texts, so code 1 gives "current level above
                        // limit". Negative codes leave "status" out.
                        if (valueSet[1] >= 0 && valueSet[1] < StatusTexts.Length)
                        {
                            valueMap["status"] = StatusTexts[valueSet[1]];
                        }
                        
                        // The key is "L" plus the weighting letter, for example "LC" for index 1,
                        // so entries for different weightings never collide.
                        results["L" + level.FreqWeightName] = valueMap;
                    }


                }

                // The dictionary is empty when no weighting was selected or every reply was
                // rejected.
                return (results);
            }

            public string MeasurementName => "status";

            public string FormatInfo => " for the measured levels grouped by frequency weighting";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
