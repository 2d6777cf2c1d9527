/*
 * Describes one device module: the friendly name users type, the app name and argument matched
 * against the device's report, space-separated tags, and its feature objects. The constructor
 * points every feature's SelectedModule at the new definition, so features reach the owning
 * AppHandler's connection, settings and abort flag through it. AppCommands and MeasurementHandlers
 * are filtered views of the same feature list.
 */
using BelneTia.Commands;
using BelneTia.RemoteControl;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneTia
{
    public partial class AppHandler
    {
        public class ModuleDefinition
        {
            AppHandler SelectedApp;

            public List<IModuleFeature> AppFeatures { get; private set; }
            
            /// <summary>
            /// Features that offer commands; AppHandler.AppFeatures exposes these once the module
            /// has started.
            /// </summary>
            public IEnumerable<ICommands> AppCommands { get => AppFeatures.Select(feature => feature as ICommands).Where(command => command != null); }

            internal IEnumerable<IMeasurement> MeasurementHandlers { get => AppFeatures.Select(feature => feature as IMeasurement).Where(measurement => measurement != null); }

            public string TerminalOuput { get => FriendlyName; }

            /// <summary>
            /// True only when a MeasurementApp feature finds result features in this module; the
            /// measurement-only app setting filters on it.
            /// </summary>
            public bool HasMeasurementResults { get => AppFeatures.Where(feature => feature is MeasurementApp).SelectMany(feature => (feature as MeasurementApp).MeasurementHandlers).Any(); }

            public string FriendlyName { get; private set; } = "";

            public String AppName { get; private set; } = "";

            public short AppArg { get; private set; } = 0;

            public IEnumerable<String> Tags { get; private set; } = new string[] { };

            internal ModuleDefinition(AppHandler appHandler, string friendlyName, string appName, short appArg, string tags, List<IModuleFeature> features)
            {
                FriendlyName = friendlyName;
                AppName = appName;
                AppArg = appArg;
                AppFeatures = features;
                SelectedApp = appHandler;

                // A feature belongs to the last definition built with it, so feature objects must
                // not be shared between definitions.
                AppFeatures.ForEach(feature => feature.SelectedModule = this);

                // E.g. tags "x y" give two tags; an empty string gives one empty tag, which
                // matches no tag filter.
                Tags = tags != null ? tags.Split(" ") : Tags;
            }
            /// <summary>
            /// Without an AppHandler a new, unopened SolreLin is returned rather than null.
            /// </summary>
            public SolreLin Connection { get => SelectedApp != null ? SelectedApp.Connection : new SolreLin(); }

            public AppSettings CurrentAppSettings { get => SelectedApp != null ? SelectedApp.CurrentAppSettings : new AppSettings(); }

            internal bool RemoteSyncActive { get => SelectedApp != null && SelectedApp.RemoteSyncActive; }

            public bool AbortCommand
            {
                get
                {
                    // Reading goes through AppHandler.AbortCommand, so it also consumes pending
                    // key presses.
                    return SelectedApp != null && SelectedApp.AbortCommand;
                }
                set
                {
                    if (SelectedApp != null)
                    { 
                        SelectedApp.AbortCommand = value;
                    }
                }
            }
    }

}
}
