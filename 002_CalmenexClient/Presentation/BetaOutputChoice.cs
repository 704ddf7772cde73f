using System.Windows;
using Calmenex.BetaDebug;

namespace Calmenex.Presentation;

/// <summary>Output device entry offered for selection; displays as its name.</summary>
internal sealed record BetaOutputChoice(string Id, string Name, bool PhysicalVerified, bool WindowsDefault = false)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property.
    /// </summary>
    public override string ToString() => Name;
}
