/*
 * Keeps one shared, open MIDI output connection per port name and turns numeric channel messages
 * into DryWetMIDI events sent on that port. GetOrCreate looks up a static, case-insensitive cache
 * under a lock and, on a miss, builds an instance and opens its device before caching it.
 * SendNoteOnOff and SendCc clamp friendly 1-based values, build a status byte and pass it to
 * SendShortMessage, which maps the status to an event type and sends it. Devices stay open until
 * CloseAll disposes every cached instance and empties the cache. Exceptions are logged and
 * swallowed, so callers never see a send or open fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace SolmeLix
{
    /// <summary>
    /// Wrapper su DryWetMIDI per aprire e mantenere viva una porta MIDI di uscita
    /// e inviare messaggi Note / CC verso DAW, strumenti, ecc.
    /// 
    /// NOTE:
    /// - Un solo OutputDevice per nome di porta (cache statica).
    /// - Le porte NON si chiudono dopo l'invio: restano aperte
    ///   fino a CloseAll().
    /// </summary>
    internal sealed class MidiOutput : IDisposable
    {
        // Cache: nome porta → istanza MidiOutput
        private static readonly Dictionary<string, MidiOutput> _instances = new Dictionary<string, MidiOutput>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the instance cache in GetOrCreate and CloseAll, so two threads asking for the
        /// same port at once do not both open it.
        /// </summary>
        private static readonly object _lock = new object();

        private readonly string _portName;
        /// <summary>
        /// Null when opening failed or after Dispose, and SendShortMessage then drops every message
        /// without any error.
        /// </summary>
        private OutputDevice _device;

        private MidiOutput(string portName)
        {
            _portName = portName;
        }

        /// <summary>
        /// Restituisce i nomi delle porte MIDI di uscita disponibili.
        /// </summary>
        public static string[] GetAvailableOutputs()
        {
            try
            {
                // Each device from GetAll is disposed once the names are read, so listing ports
                // leaves none of them held open.
                var devices = OutputDevice.GetAll();
                var raw = devices.Select(d => d.Name)
                                      .Where(n => !string.IsNullOrWhiteSpace(n))
                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                      .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                      .ToArray();
                foreach (var device in devices)
                    device.Dispose();

                Logger.Log("GetAvailableOutputs → [" + string.Join(", ", raw) + "]");
                return raw;
            }
            catch (Exception ex)
            {
                Logger.LogException("GetAvailableOutputs error", ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Restituisce (o crea/apre) un oggetto MidiOutput per il nome di porta dato.
        /// </summary>
        public static MidiOutput GetOrCreate(string portName)
        {
            // Null, empty and whitespace-only names are rejected before the lock, so none of them
            // becomes a cache key.
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("portName is empty", nameof(portName));

            lock (_lock)
            {
                // The comparer ignores case, so "Port A" and "port a" return the same instance and
                // the same device.
                if (_instances.TryGetValue(portName, out var existing))
                    return existing;

                var inst = new MidiOutput(portName);
                inst.Open();   // può rimanere device == null se non trova la porta
                // The instance is cached even when Open left the device null, so later calls for
                // that name get the same silent instance and do not retry opening.
                _instances[portName] = inst;
                return inst;
            }
        }

        /// <summary>
        /// Chiude tutte le porte aperte.
        /// </summary>
        public static void CloseAll()
        {
            lock (_lock)
            {
                // Iterates over a snapshot and catches per-instance failures, so one failing
                // Dispose does not stop the others from closing.
                foreach (var kvp in _instances.ToArray())
                {
                    try
                    {
                        kvp.Value.Dispose();
                    }
                    catch
                    {
                        // niente
                    }
                }
                // After clearing, the next GetOrCreate for any name opens a fresh device.
                _instances.Clear();
            }
        }

        private void Open()
        {
            try
            {
                _device = OutputDevice.GetByName(_portName);
                // Called once at open time, before any SendEvent.
                _device.PrepareForEventsSending();

                Logger.Log($"MidiOutput Open → '{_portName}'");
            }
            catch (Exception ex)
            {
                Logger.LogException($"MidiOutput Open failed → '{_portName}'", ex);
                // Disposes a device that was found but failed during preparation, then nulls it so
                // the instance becomes a no-op sender.
                _device?.Dispose();
                _device = null;
            }
        }

        /// <summary>
        /// Invia un messaggio "short" (3 byte): status + data1 + data2.
        /// NOTA: non viene chiusa la porta dopo l'invio.
        /// </summary>
        public void SendShortMessage(int status, int data1, int data2)
        {
            try
            {
                if (_device == null)
                    return;

                // Masks the inputs to byte and 7-bit ranges instead of rejecting them; for example
                // data1 = 200 becomes 72 and status 0x1FF becomes 0xFF.
                status &= 0xFF;
                data1 &= 0x7F;
                data2 &= 0x7F;

                // The high nibble picks the event type and the low nibble the 0-based channel;
                // 0x99 gives type 0x90 and channel 9.
                int messageType = status & 0xF0; // 0x90, 0xB0, ecc.
                int channel = status & 0x0F;      // 0x0–0xF

                MidiEvent midiEvent;

                switch (messageType)
                {
                    case 0x80: // NoteOff
                        midiEvent = new NoteOffEvent((SevenBitNumber)data1,
                                                     (SevenBitNumber)data2)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0x90: // NoteOn
                        midiEvent = new NoteOnEvent((SevenBitNumber)data1,
                                                    (SevenBitNumber)data2)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0xA0: // NoteAftertouch
                        midiEvent = new NoteAftertouchEvent((SevenBitNumber)data1,
                                                            (SevenBitNumber)data2)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0xB0: // Control Change
                        midiEvent = new ControlChangeEvent((SevenBitNumber)data1,
                                                            (SevenBitNumber)data2)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0xC0: // Program Change
                        midiEvent = new ProgramChangeEvent((SevenBitNumber)data1)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0xD0: // Channel Aftertouch
                        midiEvent = new ChannelAftertouchEvent((SevenBitNumber)data1)
                        {
                            Channel = (FourBitNumber)channel
                        };
                        break;

                    case 0xE0: // Pitch Bend
                        {
                            // data1 is the low 7 bits and data2 the high 7 bits; data1 = 0 and
                            // data2 = 64 give 64 << 7 = 8192.
                            int bend14 = (data1 & 0x7F) | ((data2 & 0x7F) << 7);
                            midiEvent = new PitchBendEvent((ushort)bend14)
                            {
                                Channel = (FourBitNumber)channel
                            };
                        }
                        break;

                    // Reached for status values below 0x80 and for 0xF0–0xFF, which are logged and
                    // not sent.
                    default:
                        Logger.Log($"SendShortMessage unsupported → status=0x{status:X2} d1={data1} d2={data2} port='{_portName}'");
                        return;
                }

                // Sent right away on the open device, which is not closed afterwards.
                _device.SendEvent(midiEvent);
            }
            catch (Exception ex)
            {
                Logger.LogException("SendShortMessage exception", ex);
            }
        }

        /// <summary>
        /// Invia un Note On per una nota su un canale.
        /// channel: 1–16, note: 0–127, velocity: 0–127.
        /// </summary>
        public void SendNoteOnOff(int channel, int note, int velocity)
        {
            try
            {
                // Out-of-range values are clamped, not masked as in SendShortMessage; channel 0
                // becomes 1 and velocity 300 becomes 127.
                channel = Clamp(channel, 1, 16);
                note = Clamp(note, 0, 127);
                velocity = Clamp(velocity, 0, 127);

                // Converts the 1-based channel to the 0-based low nibble; channel 10 gives 0x90 |
                // 9 = 0x99. Only one Note On message is sent.
                int status = 0x90 | ((channel - 1) & 0x0F); // Note On status

                Logger.Log($"SendNoteOnOff → ch={channel}, note={note}, vel={velocity}, port='{_portName}'");

                // Note On
                SendShortMessage(status, note, velocity);
            }
            catch (Exception ex)
            {
                Logger.LogException("SendNoteOnOff exception", ex);
            }
        }

        /// <summary>
        /// Invia un messaggio Control Change.
        /// </summary>
        public void SendCc(int channel, int ccNumber, int value)
        {
            try
            {
                channel = Clamp(channel, 1, 16);
                ccNumber = Clamp(ccNumber, 0, 127);
                value = Clamp(value, 0, 127);

                // Same channel mapping as the Note On path; channel 16 gives 0xB0 | 15 = 0xBF.
                int status = 0xB0 | ((channel - 1) & 0x0F); // CC status

                Logger.Log($"SendCc → ch={channel}, cc={ccNumber}, val={value}, port='{_portName}'");

                SendShortMessage(status, ccNumber, value);
            }
            catch (Exception ex)
            {
                Logger.LogException("SendCc exception", ex);
            }
        }

        /// <summary>
        /// Inclusive on both ends, and min must not exceed max, because the lower bound is checked
        /// first.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public void Dispose()
        {
            try
            {
                // Safe to call more than once, because the device is nulled after disposal. An
                // instance disposed directly stays in the cache with a null device, so later sends
                // through it do nothing.
                if (_device != null)
                {
                    Logger.Log($"MidiOutput Dispose → '{_portName}'");
                    _device.Dispose();
                    _device = null;
                }
            }
            catch
            {
                // nothing
            }
        }
    }
}
