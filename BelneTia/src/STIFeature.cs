/*
 * Reads STI values in one request and formats four of them as two-decimal fractions, plus a
 * validity flag from the sixth value; e.g. 62 becomes "0.62". Fewer than six values give an empty
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class STIFeature : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_STI_VALUES = 0x3024;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                

                Dictionary<String, object> valueMap = new Dictionary<string, object>();
                short[] valueSet = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_STI_VALUES).ToArray();
                
                if (valueSet.Length >= 6)
                {
                    valueMap["raw"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00#}", valueSet[0] * 0.01);
                    valueMap["masked"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00#}", valueSet[1] * 0.01);
                    valueMap["noise"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00#}", valueSet[2] * 0.01);
                    valueMap["masked_noise"] = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.00#}", valueSet[3] * 0.01);
                    valueMap["valid"] = (valueSet[5] != 0).ToString();
                }

                return valueMap;

            }

            public string MeasurementName => "sti";

            public string FormatInfo => "";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
