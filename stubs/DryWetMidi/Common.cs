// Stand-in for DryWetMIDI's Common namespace: the 7-bit and 4-bit numbers that MidiOutput casts
// its data bytes and channels to.
using System;

namespace Melanchall.DryWetMidi.Common
{
    public readonly struct SevenBitNumber
    {
        private readonly byte _value;

        private SevenBitNumber(byte value)
        {
            if (value > 127) throw new ArgumentOutOfRangeException(nameof(value), value, "Value is out of range for a 7-bit number.");
            _value = value;
        }

        public static explicit operator SevenBitNumber(byte value) => new SevenBitNumber(value);

        public override string ToString() => _value.ToString();
    }

    public readonly struct FourBitNumber
    {
        private readonly byte _value;

        private FourBitNumber(byte value)
        {
            if (value > 15) throw new ArgumentOutOfRangeException(nameof(value), value, "Value is out of range for a 4-bit number.");
            _value = value;
        }

        public static explicit operator FourBitNumber(byte value) => new FourBitNumber(value);

        public override string ToString() => _value.ToString();
    }
}
