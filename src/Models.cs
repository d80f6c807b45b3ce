/*
 * Holds settings objects with default values for a key and for a dial, plus the running CC state
 * for a dial. KeySettings describes a note with its channel and velocity, an optional off
 * velocity, and toggle fields. DialSettings uses UseCcMode to pick between two groups of fields:
 * CC fields (controller number, channel, step, value range, acceleration flag) and separate
 * clockwise and counter-clockwise notes. It also has an optional press note with its own toggle
 * flag and off velocity. DialCcState keeps a dial's current value and its last rotation time
 * between events.
 */
using System;

namespace SolmeLix
{
    internal class KeySettings
    {
        public string MidiPortName { get; set; } = "";

        public int Note { get; set; } = 60;
        public int Channel { get; set; } = 1;
        public int Velocity { get; set; } = 110;

        public bool OffVelocityEnabled { get; set; } = false;
        /// <summary>
        /// This value is only relevant when OffVelocityEnabled is true.
        /// </summary>
        public int OffVelocity { get; set; } = 64;

        public bool IsToggle { get; set; } = false;
        public bool ToggleIsOn { get; set; } = false;
        public bool ToggleIsOnSet { get; set; } = false;
        public string ToggleOnImage { get; set; } = "";
    }

    internal class DialSettings
    {
        public string MidiPortName { get; set; } = "";

        public bool UseCcMode { get; set; } = true;

        // CC
        public int CcNumber { get; set; } = 1;
        public int CcChannel { get; set; } = 1;

        public int Step { get; set; } = 1;
        public int MinValue { get; set; } = 0;
        /// <summary>
        /// The default range of 0 to 127 covers every 7-bit MIDI controller value.
        /// </summary>
        public int MaxValue { get; set; } = 127;

        // Accel
        public bool CcAccelEnabled { get; set; } = false;

        // Notes (CW/CCW)
        public int CwNote { get; set; } = 60;
        public int CwVelocity { get; set; } = 110;
        public int CwChannel { get; set; } = 1;
        public int CcwNote { get; set; } = 61;
        public int CcwVelocity { get; set; } = 110;
        public int CcwChannel { get; set; } = 1;

        // NotesChannel
        public int NotesChannel { get; set; } = 1;

        // Press (notka)
        public bool PressEnabled { get; set; } = false;
        public int PressNote { get; set; } = 60;
        public int PressVelocity { get; set; } = 110;
        public bool PressToggle { get; set; } = false;

        // Off-velocity
        public bool PressOffVelocityEnabled { get; set; } = false;
        public int PressOffVelocity { get; set; } = 64;
    }

    internal class DialCcState
    {
        public int CurrentValue { get; set; } = 0;
        /// <summary>
        /// This is set in UTC when the object is created, so any comparison should also use UtcNow.
        /// </summary>
        public DateTime LastRotateTime { get; set; } = DateTime.UtcNow;
    }
}
