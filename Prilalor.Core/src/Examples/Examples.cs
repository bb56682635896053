/*
 * Declares three public enums for examples: bands, node kinds and what is shared.
 */
namespace Prilalor.Core.Examples;

public enum ExampleBand
{
    Title,
    Account,
    Body,
}

public enum ExampleNodeKind
{
    Component,
    Slider,
    Button,
    Panel,
    Note,
    Recorder,
}

public enum ExampleShared
{
    None,
    SignIn,
    Project,
}
