// Stand-in for DryWetMIDI's Multimedia namespace: OutputDevice plays the MIDI output port, a device
// these machines lack. Its ports are the names in MIDI_OUTPUT_PORTS, separated by ';', and each
// event it is sent is written as one line to standard output instead of reaching a port.
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia
{
    public sealed class OutputDevice : IDisposable
    {
        private bool _disposed;

        private OutputDevice(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static ICollection<OutputDevice> GetAll() =>
            (Environment.GetEnvironmentVariable("MIDI_OUTPUT_PORTS") ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => new OutputDevice(name))
                .ToList();

        public static OutputDevice GetByName(string name) =>
            GetAll().FirstOrDefault(d => d.Name == name)
                ?? throw new ArgumentException($"There is no MIDI output device named '{name}'.", nameof(name));

        public void PrepareForEventsSending()
        {
            // Nothing to open: the port is standard output.
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        public void SendEvent(MidiEvent midiEvent)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Console.WriteLine($"MIDI '{Name}' {midiEvent.GetType().Name} channel={midiEvent.Channel} {string.Join(" ", midiEvent.Values)}");
        }

        public void Dispose() => _disposed = true;
    }
}
