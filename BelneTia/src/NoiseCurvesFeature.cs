/*
 * Gathers noise curve ratings from the device. It sends one details request up front, then one
 * ratings request per selected rating type, and keys each result by the type's name. A ratings
 * reply holds the echoed type, the rating, a tag index and a range code. It also holds a fifth
 * value, read as annoyance for NC, NCB and PNC and as occupant response for RCII. The details
 * reply supplies SIL and LMF at the top level and, for RCII, the QA value and the LF, MF and HF
 * deviations, all in tenths of dB.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class NoiseCurvesFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_NOISE_CURVES_RATINGS = 0x3020;
            const int MSG_RMT_GET_NOISE_CURVES_DETAILS = 0x3021;

            /// <summary>
            /// The ordinal of each type is both the argument sent with the ratings request and the
            /// echo expected back, so reordering the members changes what is requested.
            /// </summary>
            public enum RatingType { NR, NC, PNC, NCB, RC, RCII };

            /// <summary>
            /// These enums are cast straight from reply values. ToString prints a value without a
            /// member as its number, so 5 gives "5".
            /// </summary>
            public enum RangeWarning { unknown = -1, OK, underrange, overload };

            public enum AnnoyanceWarning { unknown = -1, ok, possible, likely };

            public enum OccupantResponse { unknown = -1, acceptable, marginal, objectionable };

            public enum RVTag { unknown = -1, ok, RVB, RVA };

            /// <summary>
            /// Arguments naming a rating type limit the output to those types; with none, all six
            /// are requested, one round trip each.
            /// </summary>
            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<string, object> results = new ();

                // Indexed by the third reply value: tag 12 gives "31 Hz" and tag 17 gives "1 kHz".
                string[] tagNames = new string[] {"", "SIL", "N", "R", "H", "RV", "N", "LF", "LFVB", "LFVA", "MF", "HF", "31 Hz", "63 Hz", "125 Hz", "250 Hz", "500 Hz", "1 kHz", "2 kHz", "4 kHz", "8 kHz" };
                RatingType[] ratingsWithAnnoyance = new RatingType[] { RatingType.NC, RatingType.NCB, RatingType.PNC };
                // Exact and case sensitive: "nc" does not select NC.
                IEnumerable<string> subset = args.Intersect(Enum.GetNames<RatingType>());

                // Requested once before the loop and used by the RCII entry and by the SIL and LMF
                // fields at the end.
                short[] currentValues = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_NOISE_CURVES_DETAILS).ToArray();
                foreach (RatingType ratingType in Enum.GetValues<RatingType>())
                {
                    string ratingTypeText = ratingType.ToString();
                    
                    // subset is a deferred Intersect, so args is enumerated again for each rating
                    // type.
                    if (subset.Any() && !subset.Contains(ratingTypeText))
                    {
                        continue;
                    }

                    short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_NOISE_CURVES_RATINGS, new short[] {(short)ratingType}).ToArray();
                    // At least five values are needed because index 4 holds annoyance or occupant
                    // response. A reply echoing another type is dropped.
                    if (valueSet.Length >= 5 && (valueSet[0] == (short)ratingType))
                    {
                        Dictionary<string, object> valueMap = new Dictionary<string, object>();
                        // Range code 0 is OK, 1 is underrange and 2 is overload.
                        RangeWarning range = (RangeWarning)valueSet[3];
                        valueMap["range"] = range.ToString();
                        // Rating and tag are added only when the range is OK; otherwise only the
                        // range warning appears.
                        if (range == RangeWarning.OK)
                        {
                            valueMap["rating"] = valueSet[1].ToString();
                            // An out of range tag gives the number 0 instead of text.
                            valueMap["tag"] = valueSet[2] >= 0 && valueSet[2] < tagNames.Length ? tagNames[valueSet[2]] : (object)0;
                            // For PNC, NC and NCB, index 4 is read as annoyance, so 2 gives
                            // "likely". NR and RC add no fifth field.
                            if (ratingsWithAnnoyance.Contains(ratingType))
                            {
                                valueMap["annoyance"] = ((AnnoyanceWarning)valueSet[4]).ToString();
                            } else if (ratingType == RatingType.RCII)
                            {
                                // For RCII the same index is read as occupant response, so 1 gives
                                // "marginal".
                                valueMap["OR"] = ((OccupantResponse)valueSet[4]).ToString();
                            }
                        }

                        // The inner length check always passes once the outer one holds.
                        if (ratingType == RatingType.RCII && currentValues.Length >= 7)
                        {
                            if (currentValues.Length >= 2)
                            {
                                // Details index 3 is QA and indices 4 to 6 are the LF, MF and HF
                                // deviations, so a raw -25 gives -2.5.
                                valueMap["QA"] = new DBLevel(currentValues[3] * 0.1f).ToString();
                                Dictionary<string, object> deviations = new Dictionary<string, object>();
                                deviations["LF"] = new DBLevel(currentValues[4] * 0.1f).ToString();
                                deviations["MF"] = new DBLevel(currentValues[5] * 0.1f).ToString();
                                deviations["HF"] = new DBLevel(currentValues[6] * 0.1f).ToString();
                                valueMap["deviations"] = deviations;
                            }
                        }

                        // A type whose range is not OK still gets an entry holding only its range,
                        // and for RCII the QA and deviations as well.
                        results[ratingTypeText] = valueMap;

                    }
                }

                // SIL and LMF come from details indices 0 and 1 and sit beside the rating entries.
                // A details reply with fewer than two values omits them.
                if (currentValues.Length >= 2)
                {
                    results["SIL"] = new DBLevel(currentValues[0] * 0.1f).ToString();
                    results["LMF"] = new DBLevel(currentValues[1] * 0.1f).ToString();
                }
                return results;
            }

            public string MeasurementName => "ratings";

            public string FormatInfo => " grouped by noise curve type";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
