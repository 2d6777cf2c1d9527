/*
 * Reads the STI level spectrum for up to three spectrum types, sending one request each with the
 * type index as argument. It returns a map per type from band name to level. The current spectrum
 * is requested only during a running measurement, so a stopped one yields at most total and
 * relative. Each level comes in tenths of dB and is formatted by DBLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class STISpectrum : IModuleFeature, IMeasurement
        {
            const int MSG_RMT_GET_STI_SPECTRUM = 0x3022;

            public object GetResults(IEnumerable<String> args, bool running)
            {
                Dictionary<string, object> results = new();

                string[] spectrumTypes = new string[] { "current", "total", "relative" };

                // Type 0 is the live spectrum and is requested only while measuring.
                for (int spectrumType = 0; spectrumType < spectrumTypes.Length; spectrumType++)
                {
                    if (spectrumType == 0 && !running)
                        continue;

                    short[] requestArgs = new short[] { (short)spectrumType };

                    // A reply with fewer than nine values, or one that echoes another type, drops
                    // that type from the results.
                    short[] levelSpectrum = SelectedModule.Connection.SimpleRequest(MSG_RMT_GET_STI_SPECTRUM, requestArgs).ToArray();

                    // The echo is followed by seven bands and the overall value.
                    if (levelSpectrum.Length >= 9 && (requestArgs[0] == levelSpectrum[0]))
                    {
                        Dictionary<String, object> typeSpectrum = new Dictionary<string, object>();

                        string[] rangeNames = new string[] { "125Hz", "250Hz", "500Hz", "1kHz", "2kHz", "4kHz", "8kHz", "overall" };
                        for (int rangeIndex = 0; rangeIndex < 8; rangeIndex++)
                        {
                            // The index is offset by one to skip the echo: 125Hz reads index 1 and
                            // overall reads index 8, and a raw 412 becomes 41.2.
                            typeSpectrum[rangeNames[rangeIndex]] = new DBLevel(levelSpectrum[rangeIndex + 1] * 0.1f).ToString();
                        }

                        results[spectrumTypes[spectrumType]] = typeSpectrum;
                    }

                }
                
                return results;
            }

            public string MeasurementName => "levels";

            public string FormatInfo => "";

            public ModuleDefinition SelectedModule { get; set; }
        }
    }
}
