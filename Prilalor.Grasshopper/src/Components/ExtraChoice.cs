/*
 * Immutable record pairing a Grasshopper input parameter with a nickname and an InputChoice.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Prilalor.Core.Choices;

namespace Prilalor.Grasshopper.Components;

internal sealed record ExtraChoice(IGH_Param Input, string NickName, InputChoice Choice);
