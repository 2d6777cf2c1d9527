/*
 * Holds a decibel level that travels as tenths of a dB in one short. Any value at or below -100
 * counts as invalid and prints as "---.-". Failed conversions fall back to -100, so they read as
 * invalid rather than throwing.
 */
using System;
using BelneTia.AppFeatures.Types;

namespace BelneTia
{
    public partial class AppHandler
    {
        public class DBLevel : IPacketArgumentValue
        {
            public float Value { get; private set;  }
            bool Valid { get => Value > -100; }

            public override string ToString()
            {
                return Valid ? String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0#}", Value) : "---.-";
            }

            public DBLevel(float value) 
            { 
                Value = value; 
            }

            public DBLevel() 
            {
                Value = -100; 
            }

            public short PacketArgumentValue
            { 
                // Rounded rather than truncated, so e.g. 65.4 dB becomes 654 even though 65.4f *
                // 10 is not exact; a packet value of 654 reads back as 65.4.
                get => (short)Math.Round(Value * 10.0);  
                set => Value = value * 0.1f;
            }
            public object ObjectValue { get => Value; 
                set {
                    try
                    {
                        Value = (Single)Convert.ChangeType(value, typeof(Single));
                    }
                    catch
                    {
                        // A value that cannot be converted becomes -100 and so reports ValueValid
                        // false.
                        Value = -100f;
                    }
                }
            }
            public string CommandArgumentValue { 
                get => ToString(); 
                set { 
                    try
                    {
                        Value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch {
                        Value = -100f;
                    }
                }
            }
            public bool ValueValid { get => Valid; }
        }
    }
}
