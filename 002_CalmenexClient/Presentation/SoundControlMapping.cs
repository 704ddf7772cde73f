/*
 * Turns the UI's two five-stop sliders into ProductionControls for the engine. Each footstep stop
 * maps to a fixed boost step. Each protection stop maps to a protection step or to null, which
 * means unavailable, and at most one stop may be null. Basic is a fixed table with stop 3
 * unavailable. FromCaps builds the table from a capability mask. TryMap returns false when the
 * chosen protection stop is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmenex.Engine;

namespace Calmenex.Presentation;

internal sealed class SoundControlMapping
{
    private readonly BoostStep[] boost;
    private readonly ProtectionStep?[] protection;

    /// <summary>
    /// Protection stop 3 has no step here, so UnavailableProtectionStep is 3.
    /// </summary>
    internal static SoundControlMapping Basic { get; } = new(
        [BoostStep.Off, BoostStep.Plus3, BoostStep.Plus6,
         BoostStep.Plus9, BoostStep.Plus12],
        [ProtectionStep.Off, ProtectionStep.Light, ProtectionStep.Medium,
         null, ProtectionStep.Strong]);

    internal static SoundControlMapping FromCaps(uint loudMask)
    {
        const uint required = 0xFu;
        const uint mediumStrongBit = 0x10u;
        const uint knownMask = required | mediumStrongBit;
        // The low four bits must all be set, 0x10 is optional, and any other bit throws. For
        // example, 0x1F enables MediumStrong at stop 3, 0x0F leaves stop 3 null, and 0x2F throws.
        if ((loudMask & required) != required || (loudMask & ~knownMask) != 0)
            throw new ArgumentException("Unsupported protection capabilities", nameof(loudMask));
        BoostStep[] boosts = [BoostStep.Off, BoostStep.Plus3, BoostStep.Plus6,
            BoostStep.Plus9, BoostStep.Plus12];
        ProtectionStep?[] protections =
        [
            ProtectionStep.Off,
            ProtectionStep.Light,
            ProtectionStep.Medium,
            (loudMask & mediumStrongBit) == 0
                ? null : ProtectionStep.MediumStrong,
            ProtectionStep.Strong
        ];
        return new SoundControlMapping(boosts, protections);
    }

    internal SoundControlMapping(
        IReadOnlyList<BoostStep> boost,
        IReadOnlyList<ProtectionStep?> protection)
    {
        // The inputs are copied into arrays after checking, so changes the caller makes later do
        // not affect the mapping.
        if (boost.Count != 5 || protection.Count != 5
            || boost.Any(x => !Enum.IsDefined(x))
            || protection.Any(x => x is { } y && !Enum.IsDefined(y))
            || protection.Count(x => x is null) > 1)
            throw new ArgumentException("Five valid stops with at most one unavailable protection stop required");
        this.boost = boost.ToArray();
        this.protection = protection.ToArray();
    }

    internal int UnavailableProtectionStep
        => Array.FindIndex(protection, x => x is null);

    internal bool TryMap(
        SoundSelection selection,
        out ProductionControls controls)
    {
        // Levels outside 0 to 4 throw. An unavailable stop is not an error: it returns false with
        // default controls.
        if (selection.FootstepLevel is < 0 or > 4
            || selection.ProtectionLevel is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(selection));
        controls = default;
        if (protection[selection.ProtectionLevel] is not { } level)
            return false;
        controls = new ProductionControls(
            selection.Master,
            true,
            boost[selection.FootstepLevel],
            level);
        return true;
    }
}
