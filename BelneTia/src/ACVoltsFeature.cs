/*
 * Reads the AC voltage levels of the selected module in one request and returns them as text keyed
 * level_dBU, level_dBV and VRMS. The filter arguments and the running flag are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        /// <summary>
        /// The two dB levels come in tenths. The voltage is a tenths mantissa scaled by
        /// 10^-exponent: 123 and 2 give 12.3 * 0.01 = 0.123 V.
        /// </summary>
        private class ACVoltsFeature : IModuleFeature, IMeasurement
        {
            private const int MSG_RMT_GET_ACV_LEVELS = 0x3020;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<String, String> results = new Dictionary<string, string>();

                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_ACV_LEVELS).ToArray();
                // A reply with fewer than four values yields an empty dictionary, not an error.
                if (valueSet.Length >= 4)
                {
                    // The dB values are tenths shown with one or two decimals in invariant
                    // culture, so -123 gives "-12.3 dBU".
                    results["level_dBU"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#} dBU", valueSet[0] * 0.1);
                    results["level_dBV"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#} dbV", valueSet[1] * 0.1);
                    // Math.Pow gives a double, so the short mantissa is divided as a floating
                    // value. Exponent 0 gives 123 / 10 = 12.3 V.
                    results["VRMS"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} V", valueSet[2] / Math.Pow(10, valueSet[3] + 1));
                }
                return (results);
            }
            public string MeasurementName => "ACVoltage";

            public string FormatInfo => " given in dBU, dBV and VRMS";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
