/*
 * Five kinds of render event, from queued through stage changes to finished or failed.
 */
namespace Prilalor.Core.Jobs;

internal enum RenderEventKind
{
    Queued,
    Started,
    StageChanged,
    Finished,
    Failed,
}
