using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeLix.Tests
{
    // MidiOutput as Program calls it, read from what the stand-in port prints.
    public class MidiOutputTests : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _printed = new StringWriter();

        public MidiOutputTests()
        {
            Environment.SetEnvironmentVariable("MIDI_OUTPUT_PORTS", "Loop A;Loop B");
            MidiOutput.CloseAll();
            Console.SetOut(_printed);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            MidiOutput.CloseAll();
        }

        /// <summary>
        /// Empty entries are dropped, so a test that sends nothing gives an empty array.
        /// </summary>
        private string[] Printed() => _printed.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        [Fact]
        public void NotesAndCcReachThePortOnWireChannelsWithValuesClamped()
        {
            var midi = MidiOutput.GetOrCreate("Loop B");
            // Channels are passed 1-based and printed 0-based: 1 becomes channel=0 and 16 becomes
            // channel=15.
            midi.SendNoteOnOff(1, 60, 110);
            // A note of 200 is clamped to 127, and a velocity of 0 still prints as a NoteOnEvent.
            midi.SendNoteOnOff(0, 200, 0);
            midi.SendCc(16, 7, 300);
            // Channel 17 is clamped to 16 (printed as 15), and the negative controller number and
            // value are clamped to 0.
            midi.SendCc(17, -3, -1);

            Assert.Equal(new[]
            {
                "MIDI 'Loop B' NoteOnEvent channel=0 60 110",
                "MIDI 'Loop B' NoteOnEvent channel=0 127 0",
                "MIDI 'Loop B' ControlChangeEvent channel=15 7 127",
                "MIDI 'Loop B' ControlChangeEvent channel=15 0 0",
            }, Printed());
        }

        [Fact]
        public void ShortMessageSendsPitchBendAndNothingForAnUnsupportedStatus()
        {
            var midi = MidiOutput.GetOrCreate("Loop A");
            // The low nibble of 0xE3 gives channel 3, and the value is data1 + data2 × 128 = 1 +
            // 64 × 128 = 8193.
            midi.SendShortMessage(0xE3, 0x01, 0x40);
            // 0xF0 (a system status) and 0x45 (below 0x80, so not a status byte) both print
            // nothing.
            midi.SendShortMessage(0xF0, 1, 2);
            midi.SendShortMessage(0x45, 1, 2);

            Assert.Equal(new[] { "MIDI 'Loop A' PitchBendEvent channel=3 8193" }, Printed());
        }

        [Fact]
        public void UnlistedPortSendsNothingAndDoesNotThrow()
        {
            // "Nowhere" is not among the listed ports, yet GetOrCreate still returns an object,
            // and sending through it neither prints nor throws.
            var midi = MidiOutput.GetOrCreate("Nowhere");
            midi.SendNoteOnOff(1, 60, 110);
            midi.SendCc(1, 1, 1);

            Assert.Empty(Printed());
        }

        [Fact]
        public void NamesThatDifferOnlyInCaseShareOnePort()
        {
            var first = MidiOutput.GetOrCreate("Loop A");
            // Port names are matched without regard to case; the printed line shows the listed
            // spelling "Loop A".
            var second = MidiOutput.GetOrCreate("loop a");
            second.SendCc(1, 10, 64);

            Assert.Same(first, second);
            Assert.Equal(new[] { "MIDI 'Loop A' ControlChangeEvent channel=0 10 64" }, Printed());
        }

        [Fact]
        public void NothingIsSentAfterCloseAll()
        {
            var midi = MidiOutput.GetOrCreate("Loop A");
            // The object from before CloseAll stays usable but prints nothing afterwards.
            MidiOutput.CloseAll();
            midi.SendNoteOnOff(1, 60, 110);

            Assert.Empty(Printed());
        }
    }
}
