/*
 * Holds a value carried as tenths in one short, like DBLevel, but validity is a flag. It becomes
 * valid when set from a packet or parsed, and is invalid ("---.-") on a new instance or after a
 * failed conversion. E.g. a packet value of 15 reads as 1.5, and "2.5" is sent as 25.
 */
using System;
using BelneTia.AppFeatures.Types;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class OneDecimalValue : IPacketArgumentValue
        {
            public float Value { get; private set; }
            bool Valid { get; set; }

            public override string ToString()
            {
                return Valid ? String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#}", Value) : "---.-";
            }

            public OneDecimalValue() 
            {
                Valid = false;
            }

            public short PacketArgumentValue
            { 
                // Rounded rather than truncated, so 2.3 is sent as 23 even though 2.3f * 10 lies
                // just below 23.
                get => (short)Math.Round(Value * 10.0);  
                set {  
                    Value = value * 0.1f;
                    Valid = true;
                }
            }
            public object ObjectValue { get => Value; 
                set {
                    try
                    {
                        Value = (Single)Convert.ChangeType(value, typeof(Single));
                        Valid = true;
                    }
                    catch
                    {
                        // A failed conversion also zeroes the value, so an invalid instance always
                        // sends 0.
                        Value = 0;
                        Valid = false;
                    }
                }
            }
            public string CommandArgumentValue { 
                get => ToString(); 
                set { 
                    try
                    {
                        Value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        Valid = true;
                    }
                    catch {
                        Value = 0;
                        Valid = false;
                    }
                }
            }
            public bool ValueValid { get => Valid; }
        }
    }
}
