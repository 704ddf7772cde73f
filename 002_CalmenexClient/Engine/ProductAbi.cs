/*
 * Defines the fixed-size structs exchanged with the native product API and checks their layout.
 * Each struct starts with Size and Schema, which this code sets to the struct's byte size and
 * schema 1 before each native call. Verify compares marshalled sizes and two field offsets with
 * the sizes the native side expects.
 */
using System.Runtime.InteropServices;

namespace Calmenex.Engine;
internal static class ProductAbi
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Controls
    {
        public uint Size, Schema, Sequence, Master, Wind, Enhancement, Loud, Reserved;
        /// <summary>
        /// Validates, then encodes booleans as 1 or 0 and divides Boost by three with integer
        /// division, so a Boost of 6 gives Enhancement 2 and 5 gives 1.
        /// </summary>
        public static Controls From(ProductionControls value, uint sequence)
        {
            value.Validate();
            return new() { Size = 32, Schema = 1, Sequence = sequence, Master = value.Master ? 1U : 0, Wind = value.Wind ? 1U : 0,
                Enhancement = (uint)value.Boost / 3, Loud = (uint)value.Protection };
        }
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Caps
    {
        public uint Size, Schema, ControlsSize, StateSize, SampleRate, Channels, LatencyFrames, TransitionFrames;
        public uint EnhancementMask, LoudMask, DefaultEnhancement, DefaultLoud, LowcutHz, EnhancementHz, DefaultDetector, Reserved;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct State
    {
        public uint Size, Schema, HasApplied, Reserved;
        public ulong ProcessedFrames, AppliedFrame;
        /// <summary>
        /// Four uints and two ulongs occupy 32 bytes, placing Adopted at offset 32, which Verify
        /// checks.
        /// </summary>
        public Controls Adopted;
        public uint HostFlags, EffectiveFlags, EffectiveEnhancement, EffectiveLoud, AutomaticNightB, LowcutEnabled, Bypass, TransitionRemaining;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindEvent
    {
        public uint Size, Schema;
        public ulong Resource, Family, Sequence, InputFrame, OutputFrame, EventsDropped;
        public uint Locked, Reason;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct WindState
    {
        public uint Size, Schema, Known, Count;
        public ulong InputFrames, Resource, Family, Selections, EventsDropped, FirstCancelInputFrame, FirstCancelOutputFrame;
        public uint Locked, LossReason, Dormant, Reserved;
        public float Confidence, Wet;
    }
    public static void Verify()
    {
        // Sizes follow from the fields: Caps has sixteen uints (64 bytes), WindEvent 8 + 48 + 8
        // bytes (64), and WindState 16 + 56 + 16 + 8 bytes (96).
        if (Marshal.SizeOf<Controls>() != 32 || Marshal.SizeOf<Caps>() != 64 || Marshal.SizeOf<State>() != 96 || Marshal.SizeOf<WindState>() != 96 || Marshal.SizeOf<WindEvent>() != 64 ||
            Marshal.OffsetOf<State>(nameof(State.Adopted)).ToInt32() != 32 || Marshal.OffsetOf<WindState>(nameof(WindState.InputFrames)).ToInt32() != 16)
            throw new InvalidOperationException("Product ABI layout mismatch.");
    }
}
