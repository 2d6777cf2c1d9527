/*
 * Converts FFT sizes between a power-of-two exponent on the wire and a plain size shown to users.
 * Valid sizes are 2^8 to 2^15, i.e. 256 to 32768. Equality and hashing compare only the size,
 * which lets ValueSettingHandler check a parsed value against ValidValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneTia.AppFeatures.Types;

namespace BelneTia
{
    public partial class AppHandler
    {
        private class FFTWindowSizeValue : IPacketArgumentValue
        {
            public int WindowSize { get; private set; }

            public override string ToString()
            {
                return ValueValid ? WindowSize.ToString() : "N/A";
            }

            public FFTWindowSizeValue()
            {
            }

            public short PacketArgumentValue
            {
                // Searches exponents 8 to 15 for the one whose power equals WindowSize; e.g. 1024
                // gives 10, and a size that matches none sends 0.
                get => (short)Enumerable.Range(8,8).FirstOrDefault( logWindowsSize => 1 << logWindowsSize == WindowSize); 
                // E.g. a reply of 12 sets the size to 4096.
                set => WindowSize = 1 << value;
            }

            public object ObjectValue { get => WindowSize; 
                set { 
                    try
                    {
                        WindowSize = (int)Convert.ChangeType(value, typeof(Int32));
                    }
                    catch
                    {
                        // Anything not convertible to an int becomes 0, which is not a valid size.
                        WindowSize = 0;
                    }
                }
                     
            }
            public string CommandArgumentValue { get => ToString(); 
                set
                {
                    try
                    {
                        // Plain digits only, e.g. "2048"; a failed parse below also leaves the
                        // invalid size 0.
                        WindowSize = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        WindowSize = 0;
                    }
                }
            }

            public bool ValueValid => ValidValues.Any( window => window.WindowSize == WindowSize);
                

            public static List<FFTWindowSizeValue> ValidValues => Enumerable.Range(8, 8).Select(logWindowsSize => new FFTWindowSizeValue { WindowSize = 1 << logWindowsSize }).ToList();

            public override bool Equals(object obj)
            {
                return obj is FFTWindowSizeValue && WindowSize.Equals((obj as FFTWindowSizeValue).WindowSize);
            }

            public override int GetHashCode()
            {
                return WindowSize.GetHashCode();
            }

        }
    }
}
