/*
 * Names four sources a choice can draw on: fixed, views, display modes and engines.
 */
namespace Prilalor.Core.Choices;

internal enum ChoiceSource
{
    Fixed,
    Views,
    DisplayModes,
    Engines,
}
