/*
 * Reports a warning light and a status text for each frequency weighting, with one request per
 * weighting. The weightings come from LevelName.GetFilteredWeights limited to the first time
 * weighting and reduced to one entry per frequency weighting, so filter words in args choose which
 * ones are asked for. A reply counts only when it echoes the requested weighting, and a null reply
 * ends the whole result with null.
 */
using BelneTia.RemoteControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class DIN15905QualificationStatusFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_QUALITY_STATUS = 0x3020;

            readonly String[] StatusTexts = new string[] { "LAEQ & LCPK both in range", "LAEQ exceeded level I", "LAEQ exceeded level II", "Peak level above 135 dB" };

            public object GetResults(IEnumerable<String> args, bool running)
            {
                

                Dictionary<string, object> results = new();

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

                        // Codes above 2 are clamped to RED; negative codes are not, so -1 prints
                        // as UNKNOWN and other negative codes print as plain numbers.
                        var status = (WarningLightStatus)Math.Min(2, (int)valueSet[1]);

                        valueMap["warninglight"] = status.ToString();

                        // Text only for codes 0 to 3; e.g. code 3 gives the last text, while code
                        // 5 gives RED with no text.
                        if (valueSet[1] >= 0 && valueSet[1] < StatusTexts.Length)
                        {
                            valueMap["status"] = StatusTexts[valueSet[1]];
                        }
                        // Keyed as "L" plus the weighting letter, e.g. "LA".
                        results["L" + level.FreqWeightName] = valueMap;
                    }
                    

                }
                
                return (results);
            }
            public string MeasurementName => "status";

            public string FormatInfo => " for the measured levels";

            public ModuleDefinition SelectedModule { get; set; }

            private enum WarningLightStatus
            {
                UNKNOWN = -1,
                GREEN = 0,
                YELLOW = 1,
                RED = 2
            }
        }
    }
}
