/*
 * Bundles the values read in one solve into a single immutable record that is compared by value.
 */
using System.Collections.Generic;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Equality compares Sources by list reference, not contents; Locked is false unless given.
/// </summary>
internal sealed record PressInputs(
    IReadOnlyList<IGH_Goo> Sources,
    string? View,
    int Width,
    IPressWork? Work,
    string? Problem,
    bool Run,
    bool Locked = false);
