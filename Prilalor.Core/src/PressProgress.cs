namespace Prilalor.Core;

// One progress report from a render run: the stage it is in and how far it has come.
internal readonly record struct PressProgress(Stage Stage, int Done, int Total);
