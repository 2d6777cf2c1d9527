/*
 * Gives the track player module commands to start, stop, select and play tracks. Each command only
 * queues a packet through PendSendPacket and reports whether it was queued, not what the device
 * did. Track names are parsed against TrackIndex, whose value is sent as the track number; "play
 * track" selects and then starts.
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
        private class TalkBoxHandler : ICommands, IModuleFeature
        {
            public IEnumerable<CommandDefinition> Commands
            {
                get
                {
                    IEnumerable<CommandDefinition> commands = new List<CommandDefinition>
                    {
                        new CommandDefinition("start", StartCallback){ Hint = "start track"},
                        new CommandDefinition("stop", StopCallback){ Hint = "stop track"},
                        new CommandDefinition("play track", PlayTrackCallback){ Hint = "Select and play a track"},
                        new CommandDefinition("select track", SelectTrackCallback){ Hint = "Select a track"}
                    };
                    return commands;
                }
            }

            
            /// <summary>
            /// Play state 3 starts and 1 stops, as Start and Stop below send.
            /// </summary>
            bool SetPlayState(short playState) { return SelectedModule.Connection.PendSendPacket(new EASerialMessage(MSG_RMT_PLAY_STATE, new short[] { playState })); }
            bool PlayTrack(short trackIndex) { return SelectedModule.Connection.PendSendPacket(new EASerialMessage(MSG_RMT_TRACK_NUMBER, new short[] { trackIndex })); }
            bool Start() { return SetPlayState(3); }
            bool Stop() { return SetPlayState(1); }

            private CommandResult PlayTrackCallback(IEnumerable<string> args)
            {
                TrackIndex track;
                string? trackStringValue = args.FirstOrDefault();
                if (trackStringValue != null)
                {
                    try
                    {
                        // Enum.Parse here is case-sensitive and also accepts numbers, so "SIN1K"
                        // and "10" both send 10, and an undeclared number is sent as given.
                        track = (TrackIndex)Enum.Parse(typeof(TrackIndex), args.FirstOrDefault());
                    }
                    catch
                    {
                        return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                    }
                }
                else
                {
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
                // Start is sent only when the track selection was queued, because &&
                // short-circuits.
                return new CommandResult(PlayTrack((short)track) && Start());
            }
            private CommandResult SelectTrackCallback(IEnumerable<string> args)
            {
                TrackIndex track;
                string? trackStringValue = args.FirstOrDefault();
                if (trackStringValue != null)
                {
                    try
                    {
                        track = (TrackIndex)Enum.Parse(typeof(TrackIndex), args.FirstOrDefault());
                    }
                    catch
                    {
                        return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                    }
                }
                else
                {
                    return new CommandResult(CommandResult.CommandResultStatus.INVALID_ARGUMENTS);
                }
                return new CommandResult(PlayTrack((short)track));
            }
            private CommandResult StopCallback(IEnumerable<string> args)
            {
                return new CommandResult(Stop());
            }
            private CommandResult StartCallback(IEnumerable<string> args)
            {
                return new CommandResult(Start());
            }
            public ModuleDefinition SelectedModule { get; set; }

            private enum TrackIndex 
            { 
                /// <summary>
                /// Sent as a negative short, -1.
                /// </summary>
                line_in = -1,
                CAL = 1,
                STI5 = 2,
                FSTI5 =3,
                STI4 = 4,
                PINK = 5,
                WHITE =6,
                SIN125 = 7,
                SIN250 = 8,
                SIN500 = 9,
                SIN1K = 10,
                SIN2K = 11,
                SIN4K = 12,
                SIN8K = 13,
                FWDSWE = 14,
                MBUS = 15,
                MEUS = 16,
                FBUS = 17,
                FEUS = 18,
                MBUK = 19,
                MEUK = 20,
                FBUK = 21,
                FEUK = 22,
                MBGE = 23,
                MEGE = 24,
                FBGE = 25,
                FEGE = 26,
                MBFR = 27,
                MEFR = 28,
                FBFR = 29,
                FEFR = 30,
                MBNL = 31,
                MENL = 32,
                FBNL = 33,
                FENL = 34,
                MBES = 35,
                MEES = 36,
                FBES = 37,
                FEES = 38
            }
        }
    }
}
