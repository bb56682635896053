namespace Prilalor.Core;

using System;

// Wraps a fault raised while starting a render, keeping its message.
internal sealed class StartFault(Exception fault) : Exception(fault.Message, fault);
