/*
 * Holds a version as major, minor and revision plus an OEM number, formats it for display and maps
 * OEM numbers to names and back. Valid is set by the numeric constructor, and by the name
 * constructor only for a known name; an invalid version prints as -.-.- and has an empty OEM name.
 * An attached UpdateVersion marks the version outdated when its text with OEM name differs, and
 * IsMeterUpdateCompatible judges an update target by the 3.2.0 boundary and the OEM.
 */
using System;
using System.Runtime.CompilerServices;

namespace BelneTia
{
    public class VersionInfo
    {
        public int VersionMajor { get; private set; }
        public int VersionMinor { get; private set; }
        public int Revision { get; private set; }
        public int OEM { get; private set; }
        public bool Valid { get; private set; }
        /// <summary>
        /// True only when a valid update version differs in number or OEM name; e.g. 1.2.3 against
        /// an update 1.3.0 of the same OEM gives true, an equal version gives false.
        /// </summary>
        public bool OutDated => UpdateVersion != null && UpdateVersion.Valid && UpdateVersion.VersionTextWithOEM != VersionTextWithOEM;
        public string VersionText => Valid ? $"{VersionMajor}.{VersionMinor}.{Revision}" : "-.-.-";
        /// <summary>
        /// Adds " -&gt; " and the update's number when outdated, e.g. 1.2.3 -&gt; 1.3.0.
        /// </summary>
        public string VersionTextWithOutDated => $"{VersionText}{(OutDated ? $" -> {UpdateVersion.VersionText}" : "")}";
        public string VersionTextWithOEM => $"{OEMName} {VersionText}";
        /// <summary>
        /// On a valid version, numbers not in the switch give Unknown.
        /// </summary>
        public string OEMName
        {
            get
            {
                if (!Valid)
                    return "";

                switch (OEM)
                {
                    case 1:
                        return "SM50";
                    case 2:
                        return "SDi";
                    case 3:
                        return "SM90";
                    case 4:
                        return "Altania";
                    case 5:
                        return "SM30";
                    case 6:
                        return "Garsatec";
                    case 10:
                        return "i5";
                    case 11:
                        return "i9";
                    case 41:
                        return "SB41";
                    case 42:
                        return "SB42";
                    case 100:
                        return "AM100";
                    case 101:
                        return "NovaPro";
                    case 102:
                        return "i10";
                    case 115:
                        return "BTB115";
                }
                return "Unknown";
            }
            // Matches case-insensitively through ToLower; an unknown name marks the version
            // invalid and leaves OEM at its previous value, which is 0 when called from the
            // constructor.
            private set
            {
                Valid = true;

                switch (value.ToLower())
                {
                    case "sm50":
                        OEM = 1;
                        break;
                    case "sdi":
                        OEM = 2;
                        break;
                    case "sm90":
                        OEM = 3;
                        break;
                    case "altania":
                        OEM = 4;
                        break;
                    case "sm30":
                        OEM = 5;
                        break;
                    case "garsatec":
                        OEM = 6;
                        break;
                    case "i5":
                        OEM = 10;
                        break;
                    case "i9":
                        OEM = 11;
                        break;
                    case "sb41":
                        OEM = 41;
                        break;
                    case "sb42":
                        OEM = 42;
                        break;
                    case "am100":
                        OEM = 100;
                        break;
                    case "novapro":
                        OEM = 101;
                        break;
                    case "i10":
                        OEM = 102;
                        break;
                    case "btb115":
                        OEM = 115;
                        break;
                    default:
                        Valid = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Number first, then OEM name, the reverse of VersionTextWithOEM.
        /// </summary>
        public string TerminalOuput => Valid ? $"{VersionText} {OEMName}" : "unknown";

        public VersionInfo UpdateVersion { get; set; } = null;

        public VersionInfo() { }

        public VersionInfo(int version_major, int version_minor, int revision, int OEM)
        {
            this.VersionMajor = version_major;
            this.VersionMinor = version_minor;
            this.Revision = revision;
            this.OEM = OEM;
            this.Valid = true;
        }

        /// <summary>
        /// Validity comes from the OEMName setter.
        /// </summary>
        public VersionInfo(int version_major, int version_minor, int revision, string OEMName)
        {
            this.VersionMajor = version_major;
            this.VersionMinor = version_minor;
            this.Revision = revision;
            this.OEMName = OEMName;
        }

        /// <summary>
        /// Orders by major, then minor, then revision; OEM and Valid take no part, so 3.2.0 of any
        /// OEM compares equal to 3.2.0.
        /// </summary>
        public int CompareTo(VersionInfo Target)
        {
            if (VersionMajor > Target.VersionMajor)
                return 1;
            else if (VersionMajor < Target.VersionMajor)
                return -1;

            if (VersionMinor > Target.VersionMinor)
                return 1;
            else if (VersionMinor < Target.VersionMinor)
                return -1;

            if (Revision > Target.Revision)
                return 1;
            else if (Revision < Target.Revision)
                return -1;


            return 0;
        }

        /// <summary>
        /// Allowed when both versions are below 3.2.0, when this one is below and the target is
        /// exactly 3.2.0 with IsMainFirmwareUpdate true, or when both are at or above 3.2.0. So
        /// 3.1.5 to 3.2.0 needs the flag, while 3.1.5 to 3.3.0 and 3.2.1 to 3.1.9 are refused. When
        /// the version rule passes, a target OEM of 0 or equal to this OEM is accepted.
        /// </summary>
        public bool IsMeterUpdateCompatible(VersionInfo Target, bool IsMainFirmwareUpdate)
        {
            VersionInfo removalVersion = new VersionInfo(3, 2, 0, 0);

            bool State1 = CompareTo(removalVersion) < 0 && Target.CompareTo(removalVersion) < 0;

            bool State2 = CompareTo(removalVersion) < 0 && Target.CompareTo(removalVersion) == 0 &&  IsMainFirmwareUpdate == true;

            bool State3 = CompareTo(removalVersion) >= 0 && !(Target.CompareTo(removalVersion) < 0);


            if (State1 || State2 || State3)
                return Target.OEM == 0 || Target.OEM == OEM;
            else
                return false;

        }

    }
}
