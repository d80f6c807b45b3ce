// Stand-in for DryWetMIDI's Core namespace: the channel events that MidiOutput builds, each
// keeping its channel and data values for the stand-in OutputDevice to print.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core
{
    public abstract class MidiEvent
    {
        protected MidiEvent(params object[] values)
        {
            Values = values;
        }

        public FourBitNumber Channel { get; set; }

        internal object[] Values { get; }
    }

    public sealed class NoteOnEvent : MidiEvent
    {
        public NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(noteNumber, velocity) { }
    }

    public sealed class NoteOffEvent : MidiEvent
    {
        public NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : base(noteNumber, velocity) { }
    }

    public sealed class NoteAftertouchEvent : MidiEvent
    {
        public NoteAftertouchEvent(SevenBitNumber noteNumber, SevenBitNumber aftertouchValue) : base(noteNumber, aftertouchValue) { }
    }

    public sealed class ControlChangeEvent : MidiEvent
    {
        public ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : base(controlNumber, controlValue) { }
    }

    public sealed class ProgramChangeEvent : MidiEvent
    {
        public ProgramChangeEvent(SevenBitNumber programNumber) : base(programNumber) { }
    }

    public sealed class ChannelAftertouchEvent : MidiEvent
    {
        public ChannelAftertouchEvent(SevenBitNumber aftertouchValue) : base(aftertouchValue) { }
    }

    public sealed class PitchBendEvent : MidiEvent
    {
        /// <summary>
        /// This stub stores any ushort, while DryWetMIDI's PitchBendEvent rejects pitch values
        /// above 16383.
        /// </summary>
        public PitchBendEvent(ushort pitchValue) : base(pitchValue) { }
    }
}
