/*
 * Names sound levels as "L" + frequency weighting + time weighting + percentile, e.g. LAF or
 * LCSMAX, and turns user filter words into the list of levels to query. The Displayed* enums give
 * the number the device uses for such a level: time index * 256 + frequency index, so LCF is 1 *
 * 256 + 1 = 257. GetFilteredWeights walks the frequency and time combinations, keeps those allowed
 * by all three filter groups, and drops instant levels when no measurement is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private enum DisplayedWeightingTypeSPL
        {
            LAEQ = 0, LCEQ = 1, LZEQ = 2, LAF = 256, LAS = 512, LAI = 768, LAPEAK = 1024, LAFMAX = 1280, LASMAX = 1536, LAIMAX = 1792, LASEL = 2048, LCF = 257, LCS = 513, LCI = 769, LCPEAK = 1025, LCFMAX = 1281, LCSMAX = 1537, LCIMAX = 1793, LCSEL = 2049, LZF = 258, LZS = 514, LZI = 770, LZPEAK = 1026, LZFMAX = 1282, LZSMAX = 1538, LZIMAX = 1794, LZSEL = 2050
        }

        private enum DisplayedSPLType
        {
            main = 0, aux = 1
        }

        private enum DisplayedWeightingTypeRTA
        {
            LAEQ = 0, LCEQ = 1, LZEQ = 2, LAF = 256, LAS = 512, LAI = 768, LAFMAX = 1280, LASMAX = 1536, LAIMAX = 1792, LCF = 257, LCS = 513, LCI = 769, LCFMAX = 1281, LCSMAX = 1537, LCIMAX = 1793, LZF = 258, LZS = 514, LZI = 770, LZFMAX = 1282, LZSMAX = 1538, LZIMAX = 1794
        }

        private enum DisplayedWeightingTypePercentiles
        {
            LAF = 256, LAS = 512, LAI = 768, LCF = 257, LCS = 513, LCI = 769, LZF = 258, LZS = 514, LZI = 770
        }

        public class LevelName
        {
            /// <summary>
            /// Index order A, C, Z, B is the frequency weighting number sent to the device; the
            /// features here ask for three weightings, so B is never produced by them.
            /// </summary>
            static private string[] FreqWeights { get => new string[] { "A", "C", "Z", "B" }; }

            /// <summary>
            /// Index order is the time weighting number sent to the device and the position of each
            /// level in the SPL reply.
            /// </summary>
            static private string[] TimeWeights { get => new string[] { "EQ", "F", "S", "I", "PEAK", "FMAX", "SMAX", "IMAX", "SEL" }; }
            public int FreqWeightIndex { get; private set; }
            public int TimeWeightIndex { get; private set; }

            public int PercentileIndex { get; private set; }

            public string FreqWeightName { get => FreqWeightIndex >= 0 && FreqWeightIndex < FreqWeights.Length ? FreqWeights[FreqWeightIndex] : ""; }
            public string TimeWeightName { get => TimeWeightIndex >= 0 && TimeWeightIndex < TimeWeights.Length ? TimeWeights[TimeWeightIndex] : ""; }


            /// <summary>
            /// PercentileIndex selects a label here; e.g. index 3 gives "10", so LAF with
            /// percentile index 3 is named "LAF10".
            /// </summary>
            static private short[] PercentileValues = new short[] { 0, 1, 5, 10, 20, 25, 30, 40, 50, 60, 70, 75, 80, 90, 95, 99, 100 };
            static private string[] PercentileTexts = PercentileValues.Select(value => value.ToString()).ToArray();
            public string PercentileName { get => PercentileIndex >= 0 && PercentileIndex < PercentileTexts.Length ? PercentileTexts[PercentileIndex] : ""; }
            
            private bool[] TimeWeightIsInstant = new bool[] { false, true, true, true, false, false, false, false, false };
         
            public bool HasBands { get => TimeWeightIndex >= 0 && TimeWeightIndex < TimeWeights.Length ? TimeWeightHasBands[TimeWeightIndex] : false; }
            public bool HasPercentiles { get => TimeWeightIndex >= 0 && TimeWeightIndex < TimeWeights.Length ? TimeWeightHasPercentiles[TimeWeightIndex] : false; }
            /// <summary>
            /// A level with a valid percentile index also counts as instant.
            /// </summary>
            public bool IsInstant { get => (TimeWeightIndex >= 0 && TimeWeightIndex < TimeWeights.Length ? TimeWeightIsInstant[TimeWeightIndex] : false) || PercentileIndex >= 0 && PercentileIndex < PercentileTexts.Length; }
            private bool[] TimeWeightHasBands = new bool[] { true, true, true, true, false, true, true, true, false };
            private bool[] TimeWeightHasPercentiles = new bool[] { false, true, true, true, false, false, false, false, false };

            /// <summary>
            /// E.g. (1, 5) gives "LCFMAX"; (0, -1) gives "LA" and (-1, 1) gives "LF", the forms
            /// used as filter names.
            /// </summary>
            public string Name { get => "L" + FreqWeightName + TimeWeightName + PercentileName; }

            public LevelName(int freqWeightIndex, int timeWeightIndex)
            {
                FreqWeightIndex = freqWeightIndex;
                TimeWeightIndex = timeWeightIndex;
                PercentileIndex = -1;
            }

            public LevelName(int freqWeightIndex, int timeWeightIndex, int percentileIndex)
            {
                FreqWeightIndex = freqWeightIndex;
                TimeWeightIndex = timeWeightIndex;
                PercentileIndex = percentileIndex;
            }

            /// <summary>
            /// Only filter words that belong to this group count. If none do, the group lets
            /// everything through; otherwise the candidate passes when its full name or its
            /// frequency letter is among them. E.g. filters ["LAEQ"] leave the frequency and time
            /// groups open, and the combined group keeps only LAEQ.
            /// </summary>
            private static bool MatchesFilters(IEnumerable<String> filters, IEnumerable<String> names, LevelName match)
            {
                IEnumerable<string> filtered = names.Intersect(filters);
                return !filtered.Any() || filtered.Contains(match.Name) || filtered.Contains(match.FreqWeightName);
            }

            private static IEnumerable<LevelName> GetAllFilterBases(int freqWeightCount)
            {
                // -1 stands for "no weighting" on each axis, which yields the frequency-only and
                // time-only filter names.
                for (int w= -1; w < freqWeightCount; w++)
                {
                    // Stops before the last time weighting, so SEL never becomes a filter name.
                    for (int t = -1; t < TimeWeights.Length-1;t++)
                    {
                        yield return new LevelName(w,t);
                    }
                }
                
            }

            public static IEnumerable<LevelName> GetFilteredWeights(IEnumerable<String> filters, int freqWeightCount, bool running)
            {
                IEnumerable<LevelName> allFilterBases = GetAllFilterBases(freqWeightCount);
                // Both "LA" and plain "A" select the A weighting.
                List<String> freqWeightNames = allFilterBases.Where(weight => weight.FreqWeightIndex >= 0 && weight.TimeWeightIndex < 0 && weight.PercentileIndex < 0).SelectMany(weight => new[] { weight.Name, weight.FreqWeightName }).ToList();
                List<String> timeWeightNames = allFilterBases.Where(weight => weight.FreqWeightIndex < 0 && weight.TimeWeightIndex >= 0 && weight.PercentileIndex < 0).Select(weight => weight.Name).ToList();
                List<String> allWeightNames = allFilterBases.Where(weight => weight.FreqWeightIndex >= 0 && weight.TimeWeightIndex >= 0 && weight.PercentileIndex < 0).Select(weight => weight.Name).ToList();

                for (int w = 0; w < freqWeightCount; w++)
                {
                    // Time indices 0 to 7 only, so SEL (index 8) is never returned.
                    for (int t = 0; t < 8; t++)
                    {
                        if ( MatchesFilters(filters, freqWeightNames, new LevelName(w, -1)) &&
                             MatchesFilters(filters, timeWeightNames, new LevelName(-1, t)) &&
                             MatchesFilters(filters, allWeightNames, new LevelName(w, t)) )
                        {
                             LevelName level = new LevelName(w, t);
                             if (running || !level.IsInstant)
                             {
                                 yield return level;
                             }
                        }
                    }
                }
            }
        }
    }
}
