/*
 * Describes a firmware version by OEM, major, minor and revision number. It formats the version as
 * text with an OEM name looked up by index, and compares two versions for ordering and for update
 * compatibility.
 */
using System.Linq;

namespace BelneTia
{
    public partial class VersionInfo
    {
        public int VersionMajor { get; }
        public int VersionMinor { get; }
        public int Revision { get; }
        public int OEM { get; }
        public bool Valid { get; }
        public bool OutDated { get; }
        public string VersionText { get; }
        public string VersionTextWithOutDated { get; }

        public VersionInfo UpdateVersion { get; set; }

        public string VersionTextWithOEM
        {
            get
            {
                return $"{OEMName} V{VersionText}";
            }
        }
        public string OEMName
        {
            get
            {
                // Any OEM index at or past the number of OEMIDS entries gives "Unknown" instead of
                // an index error.
                if (OEM >= OEMIDS.Count())
                {
                    return "Unknown";
                }
                return OEMIDS[OEM];
            }
        }

        public string TerminalOuput
        {
            get
            {
                // VersionText appears twice: once alone and once after the OEM name and a V.
                return $"{VersionText} {OEMName} V{VersionText}";
            }
        }

        public int CompareTo(VersionInfo Target)
        {
            // An OEM mismatch returns -1 in both directions, so a.CompareTo(b) and b.CompareTo(a)
            // both give -1.
            if (OEM != Target.OEM)
            {
                return -1;
            }
            // Major, then minor, then revision decide the result. For example, 2.1.0 against 2.0.9
            // returns 1 from the minor numbers.
            if (VersionMajor != Target.VersionMajor)
            {
                return VersionMajor.CompareTo(Target.VersionMajor);
            }
            if (VersionMinor != Target.VersionMinor)
            {
                return VersionMinor.CompareTo(Target.VersionMinor);
            }
            if (Revision != Target.Revision)
            {
                return Revision.CompareTo(Target.Revision);
            }
            return 0;
        }

        public bool IsMeterUpdateCompatible(VersionInfo Target, bool IsMainFirmwareUpdate)
        {
            // A main firmware update needs the same OEM, major and minor and ignores revision. Any
            // other update needs the same OEM and revision and ignores major and minor.
            if (IsMainFirmwareUpdate)
            {
                return OEM == Target.OEM && VersionMajor == Target.VersionMajor && VersionMinor == Target.VersionMinor;
            }
            return OEM == Target.OEM && Revision == Target.Revision;
        }
    }
}
