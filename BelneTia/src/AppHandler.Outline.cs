/*
 * Holds the handler's connection and running state, the current module and the commands the
 * handler offers. ConnectionAllowed, UserConnected and a cached running flag combine into Running
 * and a bracketed status text. The bare app command refreshes that flag through CheckAppState
 * before it reports the name. The app command with a name looks the app up in Apps and passes its
 * AppName and AppArg to a two-argument StartApp. Nested types describe modules, their measurement
 * and settings features, packet argument value types, and enums whose explicit or implicit numbers
 * fix the integer each member carries.
 */
using BelneTia.Commands;
using System.Linq;
using System;
using System.Collections.Generic;
using BelneTia.RemoteControl;
using System.Threading.Tasks;
using BelneTia.AppFeatures.Payloads;
using BelneTia.AppFeatures;
using BelneTia.AppFeatures.Types;

namespace BelneTia
{
    public partial class AppHandler : ICommands
    {
        /// <summary>
        /// UserConnected and ConnectionAllowed are the two gates that Running and
        /// ConnectionStatusText check; as get-only auto-properties they can only be assigned in a
        /// constructor.
        /// </summary>
        public bool UserConnected { get; }
        /// <summary>
        /// Running is false unless both gates hold, and then returns whatever CheckAppState last
        /// stored, so it can lag behind the app until CheckAppState runs again.
        /// </summary>
        public bool Running =>
            ConnectionAllowed && UserConnected ? CheckAppStateRunning : false;
        public bool ConnectionAllowed { get; }
        public SolreLin Connection { get; }

        /// <summary>
        /// With no current app Name is empty, so NameWithConnection still carries a leading space,
        /// for example " [Not Connected]".
        /// </summary>
        public string Name => CurrentApp?.FriendlyName ?? string.Empty;
        public string NameWithConnection => $"{Name} {ConnectionStatusText}";
        /// <summary>
        /// The checks run in a fixed order, so the first gate that fails names the state:
        /// ConnectionAllowed false gives "[Not Ready to Connect]" whatever UserConnected is,
        /// allowed with no user gives "[Not Connected]", and only with both true does Running
        /// choose between the last two texts.
        /// </summary>
        public string ConnectionStatusText
        {
            get
            {
                if (!ConnectionAllowed)
                    return "[Not Ready to Connect]";

                if (!UserConnected)
                    return "[Not Connected]";

                return Running ? "[Running]" : "[Not Running]";
            }
        }
        /// <summary>
        /// Reads straight through Connection, so it throws NullReferenceException while Connection
        /// is null.
        /// </summary>
        public CommandSettings CurrentCommandSettings => Connection.CommandSettings;
        /// <summary>
        /// While CurrentApp is null the members built on it fall back: Name is empty, AppFeatures
        /// is an empty sequence and CurrentAppSettings is null.
        /// </summary>
        public bool AppStarted => CurrentApp is not null;
        private ModuleDefinition CurrentApp { get; set; }

        /// <summary>
        /// Returns an empty sequence rather than null when no app is current, so callers can
        /// enumerate it without a null check.
        /// </summary>
        public IEnumerable<ICommands> AppFeatures => CurrentApp?.AppCommands ?? Enumerable.Empty<ICommands>();
        /// <summary>
        /// An iterator, so each enumeration builds new CommandDefinition objects, and their
        /// delegates run only when a command is invoked, which means they see the handler state at
        /// that moment.
        /// </summary>
        public IEnumerable<CommandDefinition> Commands
        {
            get
            {
                // GetVersion runs when the command is invoked, not when the definition is built,
                // and its result is wrapped in an already completed task.
                yield return new CommandDefinition(CommandStr.Version, () => Task.FromResult(GetVersion()))
                {
                    HelpInfo = "version",
                    Description = "Gets the app handler version."
                };

                // Two definitions share CommandStr.App. This one takes no argument and refreshes
                // the cached running flag first, so the Running part of NameWithConnection is
                // current; the next one takes the app name.
                yield return new CommandDefinition(CommandStr.App, () =>
                {
                    CheckAppState();
                    return Task.FromResult(NameWithConnection);
                })
                { HelpInfo = "app", Description = "Gets the current app." };

                // The whole argument string, spaces included, is used as the friendly name, and
                // the bool from StartApp is boxed to object for the task.
                yield return new CommandDefinition(CommandStr.App, s =>
                     Task.FromResult<object>(StartApp(s)))
                { HelpInfo = "app <name>" };
            }
        }

        /// <summary>
        /// Stores the result of GetAppStateRunning in CheckAppStateRunning, the cached value that
        /// Running returns once both gates hold.
        /// </summary>
        public void CheckAppState() =>
            CheckAppStateRunning = GetAppStateRunning();

        /// <summary>
        /// Builds a new VersionInfo on each call; protocolversion is taken from
        /// SolreLin.PROTOCOL_VERSION, so it follows that constant.
        /// </summary>
        public VersionInfo GetVersion() => new VersionInfo
        {
            appname = "AppHandler",
            appversion = 0x00010002,
            versionname = "v1.1",
            protocolversion = SolreLin.PROTOCOL_VERSION,
        };

        public bool StartApp(string friendlyName)
        {
            // First throws InvalidOperationException when no app has this name. The comparison is
            // exact and case-sensitive, and when names repeat, the earliest entry in Apps wins.
            var app = Apps.First(a => a.FriendlyName == friendlyName);
            // The lookup only supplies AppName and AppArg; the starting itself is done by the
            // overload that takes them.
            return StartApp(app.AppName, app.AppArg);
        }

        public IEnumerable<ModuleDefinition> Apps { get; }
        public ModuleDefinition RequestedApp { get; }
        public ModuleDefinition StartedApp { get; }
        public VersionInfo VersionInfo { get; }
        public bool HasVersion { get; }
        public string RemoteKey { get; }
        public bool IsConnected { get; }
        public AppSettings CurrentAppSettings => CurrentApp?.CurrentAppSettings;

        /// <summary>
        /// Groups what the handler holds for one app: the friendly name that StartApp looks up, the
        /// AppName and AppArg passed on to start it, and its feature list and command sets.
        /// AbortCommand is the only member here that can be set after construction.
        /// </summary>
        public class ModuleDefinition
        {
            public string FriendlyName { get; }
            public string AppName { get; }
            public short AppArg { get; }
            public List<IModuleFeature> AppFeatures { get; }
            public IEnumerable<ICommands> AppCommands { get; }
            public string TerminalOuput { get; }
            public IEnumerable<string> Tags { get; }
            public bool HasMeasurementResults { get; }
            public SolreLin Connection { get; }
            public AppSettings CurrentAppSettings { get; }
            public bool AbortCommand { get; set; }
        }

        /// <summary>
        /// Every feature type here implements this, so a feature can be pointed at a module;
        /// MeasurementApp's results commands read the module's AppFeatures through it.
        /// </summary>
        public interface IModuleFeature
        {
            ModuleDefinition SelectedModule { get; set; }
        }

        public partial class MeasurementApp : IModuleFeature, ICommands
        {
            public bool IsLoggingApp { get; }
            public int LoggingAppUpdateFlags { get; }
            private MeasurementStateHandler CurrentState { get; }
            /// <summary>
            /// SelectedModule must be set before the bare results command is invoked, because that
            /// command dereferences it when it builds its arguments.
            /// </summary>
            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    // Both sequences are filtered the same way from the same list, so the nth name
                    // and the nth FormatInfo belong to the same measurement feature.
                    yield return new CommandDefinition(CommandStr.Results, () => ToastApp(
                        SelectedModule.AppFeatures.Where(a => a is IMeasurement).Select(a => (IMeasurement)a)
                        .Select(m => m.MeasurementName),
                        SelectedModule.AppFeatures.Where(a => a is IMeasurement).Select(a => (IMeasurement)a)
                        .Select(m => m.FormatInfo)))
                    {
                        HelpInfo = "results",
                        Description = "Lists any available data from running this measurement app."
                    };

                    yield return new CommandDefinition(CommandStr.Results, s =>
                    {
                        // Splitting on spaces with empty entries removed turns "spl  foo" into
                        // ["spl", "foo"], and turns an empty string into no arguments, which gives
                        // an empty result.
                        var args = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The projection runs once per argument: each pass matches its own
                        // argument and hands every argument after the first to the matched
                        // feature, so n arguments give one line each.
                        var matchedFeatures = args.Select(a =>
                        {
                            object value = null;
                            // keyMatch is the measurement name the matcher picks for this
                            // argument, or null when it picks none.
                            var keyMatch =
                            a.MatchFeatureStr(
                                TaggableCommands
                                .Where(f => f is IMeasurement)
                                .Select(f => (IMeasurement)f)
                                .Select(f => f.MeasurementName),
                                out bool keyFullMatch);
                            if (keyMatch != null)
                            {
                                // The feature is found again by the matched name, compared
                                // ignoring case under the current culture, so the matcher must
                                // return one of the names it was offered.
                                var feature = TaggableCommands
                                .Where(f => f is IMeasurement)
                                .Select(f => (IMeasurement)f)
                                .FirstOrDefault(f => f.MeasurementName.Equals(keyMatch, StringComparison.CurrentCultureIgnoreCase));

                                // Running is read here, at the moment the line is produced, not
                                // when the command was invoked.
                                value = feature.GetResults(args.Skip(1), Running);
                            }

                            // With no match both fields stay null, and the line reads ": " because
                            // interpolating null gives an empty string.
                            return new
                            {
                                keyMatch,
                                value
                            };
                        });
                        // Neither query runs here. The matching and each GetResults call happen
                        // only when the caller enumerates the returned sequence, and they run
                        // again on every further enumeration.
                        return Task.FromResult<object>(
                            from m in matchedFeatures
                            select $"{m.keyMatch}: {m.value}"
                            );
                    })
                    {
                        HelpInfo = "results [items...]"
                    };
                }
            }

            /// <summary>
            /// Set through IModuleFeature; both results commands take the module's features from
            /// it.
            /// </summary>
            public ModuleDefinition SelectedModule { get; set; }

            internal class MeasurementStateHandler : IDisposable
            {
            }
        }

        internal class MeasurementFeature : IModuleFeature, ICommands
        {
            public IEnumerable<CommandDefinition> Commands { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }

        /// <summary>
        /// The contract the results commands rely on: MeasurementName is the key an argument is
        /// matched against, FormatInfo is listed beside it, and GetResults receives the trailing
        /// arguments and the current Running flag.
        /// </summary>
        internal interface IMeasurement
        {
            string MeasurementName { get; }
            object GetResults(IEnumerable<string> args, bool running);
            string FormatInfo { get; }

        }

        /// <summary>
        /// Describes one argument of a module setting, with separate command parameters for reading
        /// it and for writing it.
        /// </summary>
        public class ModuleSettingsArgument
        {
            public string Name { get; }
            public string Description { get; }
            public string ValidValueDescription { get; }
            public CommandParameter GetterParameter { get; }
            public CommandParameter SetterParameter { get; }
        }

        /// <summary>
        /// ValueSettingHandler and LoggingTimeHandler both implement this, so a setting is read and
        /// written as a named string whatever its underlying type.
        /// </summary>
        public interface IModuleSettings
        {
            string Name { get; }
            string Value { get; set; }
        }
        /// <summary>
        /// T is the element type of ValidValues; the handler is at once a module feature, a command
        /// source and a named setting.
        /// </summary>
        public class ValueSettingHandler<T> : IModuleFeature, ICommands, IModuleSettings
        {
            public string CommandName { get; }
            public int CommandBase { get; }
            public string Description { get; }
            public List<T> ValidValues { get; }
            public ushort PacketArgumentCount { get; }
            public ushort PacketArgumentIndex { get; }
            public short PacketArgumentDefaultValue { get; }

            public IEnumerable<CommandDefinition> GeneralCommands { get; }

            public string ValidValuesDescription { get; }
            public IEnumerable<ModuleSettingsArgument> Arguments { get; }
            public IEnumerable<CommandDefinition> Commands { get; }
            public string Value { get; set; }
            public string Name { get; }
            public ModuleDefinition SelectedModule { get; set; }
        }
        /// <summary>
        /// Exposes LoggingDuration as an int next to the string Value that IModuleSettings
        /// requires.
        /// </summary>
        public class LoggingTimeHandler : IModuleFeature, ICommands, IModuleSettings
        {
            public int LoggingDuration { get; }
            public IEnumerable<CommandDefinition> Commands { get; }

            public string Value { get; set; }
            public string Name { get; }
            public ModuleDefinition SelectedModule { get; set; }
        }

        private class TalkBoxHandler :
            ICommands, IModuleFeature
        {
            public IEnumerable<CommandDefinition> Commands { get; }

            public ModuleDefinition SelectedModule { get; set; }

            /// <summary>
            /// line_in is -1 and no member has 0. From MBUS = 15 each unnumbered member takes one
            /// more than the one before, so MEUS is 16 and FEES is 38. default(TrackIndex) is 0,
            /// which has no name.
            /// </summary>
            private enum TrackIndex
            {
                line_in = -1,
                CAL = 1,
                STI5 = 2,
                FSTI5 = 3,
                STI4 = 4,
                PINK = 5,
                WHITE = 6,
                SIN125 = 7,
                SIN250 = 8,
                SIN500 = 9,
                SIN1K = 10,
                SIN2K = 11,
                SIN4K = 12,
                SIN8K = 13,
                FWDSWE = 14,
                MBUS = 15,
                MEUS,
                FBUS,
                FEUS,
                MBUK,
                MEUK,
                FBUK,
                FEUK,
                MBGE,
                MEGE,
                FBGE,
                FEGE,
                MBFR,
                MEFR,
                FBFR,
                FEFR,
                MBNL,
                MENL,
                FBNL,
                FENL,
                MBES,
                MEES,
                FBES,
                FEES
            }
        }
        #region Value Types

        /// <summary>
        /// DBLevel, OneDecimalValue and FFTWindowSizeValue share the IPacketArgumentValue shape: a
        /// settable short PacketArgumentValue, ObjectValue and CommandArgumentValue beside a
        /// get-only typed value and a ValueValid flag.
        /// </summary>
        public class DBLevel : IPacketArgumentValue
        {
            public float Value { get; }

            public short PacketArgumentValue { get; set; }
            public object ObjectValue { get; set; }
            public string CommandArgumentValue { get; set; }
            public bool ValueValid { get; }
        }

        /// <summary>
        /// Each of the three components appears as an index and a name; HasBands, HasPercentiles
        /// and IsInstant are read-only flags alongside them.
        /// </summary>
        public class LevelName
        {
            public int FreqWeightIndex { get; }

            public int TimeWeightIndex { get; }

            public int PercentileIndex { get; }

            public string FreqWeightName { get; }

            public string TimeWeightName { get; }

            public string PercentileName { get; }

            public bool HasBands { get; }

            public bool HasPercentiles { get; }

            public bool IsInstant { get; }

            public string Name { get; }
        }

        private class OneDecimalValue : IPacketArgumentValue
        {
            public float Value { get; }

            public short PacketArgumentValue { get; set; }
            public object ObjectValue { get; set; }
            public string CommandArgumentValue { get; set; }
            public bool ValueValid { get; }
        }

        private class FFTWindowSizeValue : IPacketArgumentValue
        {
            public int WindowSize { get; }

            public short PacketArgumentValue { get; set; }
            public object ObjectValue { get; set; }
            public string CommandArgumentValue { get; set; }
            public bool ValueValid { get; }
            /// <summary>
            /// Static, so a single list is shared by every FFTWindowSizeValue rather than held by
            /// each instance.
            /// </summary>
            public static List<FFTWindowSizeValue> ValidValues { get; }
        }
        #endregion

        #region Measurement Apps
        #region Base Apps
        /// <summary>
        /// Each measurement feature pairs an IMeasurement name and format text with the module it
        /// is attached to; the name is what a results argument is matched against.
        /// </summary>
        private class PercentilesFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class RTAFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class RTALoggingFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class SPLFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class THDNFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class THDNFrequencyFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class ACVoltsFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class STIFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class SpeechLevelFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class STISpectrum : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class FrequencyFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        #endregion
        #region Environmental Monitoring Plus App Features
        private class LEQLoggingLevelsFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class DIN15905LoggingLevelsFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class LEQLoggingQualificationStatusFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        private class DIN15905QualificationStatusFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }

            /// <summary>
            /// Inside this class the name WarningLightStatus refers to this nested enum, which
            /// hides AppHandler.WarningLightStatus with the same members and numbers; reaching the
            /// outer one from here needs the qualified name.
            /// </summary>
            private enum WarningLightStatus
            {
                UNKNOWN = -1,
                GREEN,
                YELLOW,
                RED
            }
        }

        private class LoggingTimeFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
        }
        #endregion
        #region Noise Survey App Features
        private class NoiseCurvesFeature : IModuleFeature, IMeasurement
        {
            public string MeasurementName { get; }

            public string FormatInfo { get; }

            public ModuleDefinition SelectedModule { get; set; }
            /// <summary>
            /// RatingType numbers from 0 with NR, while the enums below start with unknown at -1,
            /// so their first real member is 0.
            /// </summary>
            public enum RatingType
            {
                NR,
                NC,
                PNC,
                NCB,
                RC,
                RCII
            }

            public enum AnnoyanceWarning
            {
                unknown = -1,
                ok,
                possible,
                likely
            }

            public enum RVTag
            {
                unknown = -1,
                ok,
                RVB,
                RVA
            }

            public enum RangeWarning
            {
                unknown = -1,
                OK,
                underrange,
                overload
            }

            public enum OccupantResponse
            {
                unknown = -1,
                acceptable,
                marginal,
                objectionable
            }
        }
        #endregion
        #endregion
        #region Enums
        private enum FullSTIDisplayMode
        {
            M,
            TI
        }

        /// <summary>
        /// Several members share a number; 12289, for example, is used by three of them. A number
        /// alone therefore does not pick one member, and converting such a value back to a name
        /// returns only one of its names.
        /// </summary>
        private enum SerialMessage
        {
            MSG_RMDISP_GET_VERSION_INFO = 64,
            MSG_RMDISP_VERSION_INFO = 65,
            MSG_RMT_GET_REMOTE_SYNC_ENABLED = 4113,
            MSG_RMT_SET_REMOTE_SYNC_ENABLED = 4177,
            MSG_RMT_REMOTE_SYNC_ENABLED = 4241,
            MSG_RMT_GET_VERSION_INFO = 4112,
            MSG_RMT_VERSION_INFO = 4240,
            MSG_RMT_GET_SERIAL_NUMBER = 4128,
            MSG_RMT_SERIAL_NUMBER = 4256,
            MSG_RMT_SET_REBOOT = 4178,
            MSG_RMT_GET_USB_FLAGS = 4115,
            MSG_RMT_SET_USB_FLAGS = 4179,
            MSG_RMT_GET_SELECTED_APP = 4129,
            MSG_RMT_SET_SELECTED_APP = 4193,
            MSG_RMT_SELECTED_APP = 4257,
            MSG_RMT_GET_ECHO = 4126,
            MSG_RMT_ECHO = 4254,
            MSG_RMT_GET_UPDATE_FLAGS = 4127,
            MSG_RMT_UPDATE_FLAGS = 4255,
            MSG_REMOTE_CONTROL_UNLOCK = 68,
            MSG_REMOTE_CONTROL_LOCKED = 69,
            MSG_REMOTE_CONTROL_UNLOCKED = 70,
            MSG_RMT_GET_LOGGING_TIME = 12321,
            MSG_RMT_GET_MEAS_DURATION = 12304,
            MSG_RMT_GET_BAND_TYPE = 12305,
            MSG_RMT_GET_ELECTRIC_UNIT = 12306,
            MSG_RMT_GET_SPL_DISPLAYED_WEIGHTINGS = 12307,
            MSG_RMT_GET_RTA_LOGGING_DISP_FREQ_WGT = 12291,
            MSG_RMT_GET_LOGGING_INTERVAL = 12308,
            MSG_RMT_GET_SELECTED_PITCH_METHOD = 12289,
            MSG_RMT_GET_THD_DISPLAYMODE = 12289,
            MSG_RMT_GET_THD_FREQ_SELECTION_MODE = 12290,
            MSG_RMT_GET_CUSTOM_FREQUENCY = 12291,
            MSG_RMT_FFT_WINDOW_TYPE = 12417,
            MSG_RMT_GET_FFT_SIZE = 12305,
            MSG_RMT_GET_RUNNING_AVERAGE_TIME = 12298,
            MSG_RMT_GET_WARNING_LEVEL = 12299,
            MSG_RMT_GET_LOGGING_MODE = 12309,
            MSG_RMT_GET_SCOPE_SETTINGS = 12289,
            MSG_RMT_SCOPE_MEASUREMENT_SETTINGS = 12419,
            MSG_RMT_SCOPE_CALIBRATION_REFERENCE = 12418,
            MSG_RMT_GET_STI_DISPLAY_SETTINGS = 12291,
            MSG_RMT_PHANTOM_POWER_ENABLED = 12418,
            MSG_RMT_LCDTIMEOUT = 12420,
            MSG_RMT_RECORDING_ENABLED = 12421,
            MSG_RMT_GET_USE_TEXTNOTES = 12296,
            MSG_RMT_GET_MEASURE_CONTINUOUSLY = 12297,
            MSG_RMT_GET_MEAS_START_DELAY = 12298,
        }

        /// <summary>
        /// Within a group each value steps by 1 across the A, C and Z members and by 256 from one
        /// suffix to the next, so LCS is 2 * 256 + 1 = 513, as the hex comments show.
        /// </summary>
        private enum DisplayedWeightingTypeSPL
        {
            LAEQ = 0,
            LAF = 256, //0x00000100
            LAS = 512, //0x00000200
            LAI = 768, //0x00000300
            LAPEAK = 1024, //0x00000400
            LAFMAX = 1280, //0x00000500
            LASMAX = 1536, //0x00000600
            LAIMAX = 1792, //0x00000700
            LASEL = 2048, //0x00000800
            LCEQ = 1,
            LCF = 257, //0x00000101
            LCS = 513, //0x00000201
            LCI = 769, //0x00000301
            LCPEAK = 1025, //0x00000401
            LCFMAX = 1281, //0x00000501
            LCSMAX = 1537, //0x00000601
            LCIMAX = 1793, //0x00000701
            LCSEL = 2049, //0x00000801
            LZEQ = 2,
            LZF = 258, //0x00000102
            LZS = 514, //0x00000202
            LZI = 770, //0x00000302
            LZPEAK = 1026, //0x00000402
            LZFMAX = 1282, //0x00000502
            LZSMAX = 1538, //0x00000602
            LZIMAX = 1794, //0x00000702
            LZSEL = 2050, //0x00000802
        }

        /// <summary>
        /// Gives the members it has the same numbers as the SPL enum, but has no PEAK or SEL
        /// members, so 1024 and 2048 have no name here.
        /// </summary>
        private enum DisplayedWeightingTypeRTA
        {
            LAEQ = 0,
            LAF = 256, //0x00000100
            LAS = 512, //0x00000200
            LAI = 768, //0x00000300
            LAFMAX = 1280, //0x00000500
            LASMAX = 1536, //0x00000600
            LAIMAX = 1792, //0x00000700
            LCEQ = 1,
            LCF = 257, //0x00000101
            LCS = 513, //0x00000201
            LCI = 769, //0x00000301
            LCFMAX = 1281, //0x00000501
            LCSMAX = 1537, //0x00000601
            LCIMAX = 1793, //0x00000701
            LZEQ = 2,
            LZF = 258, //0x00000102
            LZS = 514, //0x00000202
            LZI = 770, //0x00000302
            LZFMAX = 1282, //0x00000502
            LZSMAX = 1538, //0x00000602
            LZIMAX = 1794, //0x00000702
        }

        private enum DisplayedWeightingTypePercentiles
        {
            LAF = 256, //0x00000100
            LAS = 512, //0x00000200
            LAI = 768, //0x00000300
            LCF = 257, //0x00000101
            LCS = 513, //0x00000201
            LCI = 769, //0x00000301
            LZF = 258, //0x00000102
            LZS = 514, //0x00000202
            LZI = 770, //0x00000302
        }
        /// <summary>
        /// Relies on implicit numbering: off is 0 and on is 1.
        /// </summary>
        private enum OnOffValue
        {
            off,
            on
        }
        /// <summary>
        /// Numbered 0 to 2, the same values that the SPL and RTA enums give LAEQ, LCEQ and LZEQ.
        /// </summary>
        private enum DisplayedLEQWeighting
        {
            LAEQ,
            LCEQ,
            LZEQ
        }

        private enum WarningLightStatus
        {
            UNKNOWN = -1,
            GREEN,
            YELLOW,
            RED
        }
        /// <summary>
        /// The values are not contiguous, so casting a number such as 2 yields an unnamed BandType;
        /// Enum.IsDefined tells such values apart.
        /// </summary>
        private enum BandType
        {
            OCTAVE = 1,
            THIRD = 3,
            SIXTH = 6,
            TWELFTH = 12
        }

        private enum ElectricUnit
        {
            dBV,
            dBU,
            dBuV
        }

        private enum DisplayedSPLType
        {
            main = 0,
            aux = 1
        }

        private enum QSDisplayMode
        {
            digits = 0,
            bars = 1,
        }
        private enum STICondition
        {
            raw = 0,
            masked = 1,
            noise = 2,
            maskednoise = 3
        }
        /// <summary>
        /// Implicit numbering from 0 continues across the blank lines, so rising_edge_small is 3
        /// and falling_edge_large is 6; inserting a member shifts every later number.
        /// </summary>
        private enum ScopeTriggerMode
        {
            auto,
            rising_point,
            falling_point,

            rising_edge_small,
            falling_edge_small,

            rising_edge_large,
            falling_edge_large
        }

        /// <summary>
        /// Implicitly numbered 0 to 9 in this order, so welch is 9, and reordering or inserting
        /// names changes the numbers.
        /// </summary>
        private enum FFTWindowType
        {
            blackman,
            blackman_harris,
            blackman_nuttal,
            flat_top,
            hamming,
            hanning,
            nuttall,
            rectangular,
            triangular,
            welch
        }

        private enum PitchDetectionMethod
        {
            peak,
            YIN
        }

        private enum ScopeCalibrationReference
        {
            volt,
            pascal
        }

        private enum THDDisplayMode
        {
            RMS,
            fundamental,
        }

        private enum THDFrequencyMode
        {
            auto,
            octave,
            third,
            custom,
        }

        /// <summary>
        /// interval is 0 and DEN is 1 by implicit numbering.
        /// </summary>
        private enum EnvironmentalMonitoringLoggingModeValue
        {
            interval,
            DEN,
        }
        #endregion
    }
}
