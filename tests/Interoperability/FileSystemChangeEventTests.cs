/*
 * Builds chains of file change events linked in both directions and checks how the event's rules
 * classify them. A delete followed shortly by a create of the same name reads as a move when the
 * folder differs and as an overwrite when the path is the same. Marking a chain temporary cancels
 * it, and ending a chain as final publishes its earlier events too.
 */
using Sytetor.Backup.Desktop.Interoperability.Domains.FileSystem.Model.FileSystemMonitor;
using Xunit;

namespace Sytetor.Backup.Desktop.Tests.Interoperability;

/// <summary>
/// The folder monitor builds change events with its own names (Created, Deleted, Changed,
/// InferredAs…); the change event's rules must read them as the same changes and states.
/// </summary>
public class FileSystemChangeEventTests
{
    /// <summary>
    /// Captured once, so every event's Date is an offset from the same instant.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;

    private static FileSystemChangeEvent Change(FileSystemChangeTypes type, string path, double seconds,
        FileSystemChangeEvent previous = null)
    {
        var change = new FileSystemChangeEvent
        {
            ChangeType = type, Path = path, Name = Path.GetFileName(path), IsFile = true,
            Date = Now.AddSeconds(seconds), Previous = previous
        };
        // The new event is linked back to its predecessor, so the pair can be walked in either
        // direction. The assertions on earlier events rely on this link.
        if (previous != null) previous.Next = change;
        return change;
    }

    [Fact]
    public void DeleteThenCreateOfTheSameName_IsAMoveElsewhereAndAnOverwriteInPlace()
    {
        var moved = Change(FileSystemChangeTypes.Created, "/b/report.docx", 0.3,
            Change(FileSystemChangeTypes.Deleted, "/a/report.docx", 0));
        var replaced = Change(FileSystemChangeTypes.Created, "/a/report.docx", 0.3,
            Change(FileSystemChangeTypes.Deleted, "/a/report.docx", 0));
        // This is the same pair as 'moved' but 2 seconds apart instead of 0.3. The move check
        // rejects it, so a move is bounded by a time window between 0.3 and 2 seconds.
        var tooLate = Change(FileSystemChangeTypes.Created, "/b/report.docx", 2,
            Change(FileSystemChangeTypes.Deleted, "/a/report.docx", 0));

        Assert.True(moved.IsMoveEvent());
        Assert.False(moved.IsOverwriteEvent());
        Assert.True(replaced.IsOverwriteEvent());
        Assert.False(replaced.IsMoveEvent());
        Assert.False(tooLate.IsMoveEvent());
    }

    [Fact]
    public void StatesTheMonitorSets_ReadAsTheChangeEventsStates()
    {
        var created = Change(FileSystemChangeTypes.Created, "/a/~report.tmp", 0);
        var changed = Change(FileSystemChangeTypes.Changed, "/a/~report.tmp", 0.1, created);
        Change(FileSystemChangeTypes.Changed, "/a/~report.tmp", 0.2, changed);
        // The status is set on the first event only after the chain exists. The event that follows
        // it then reads as post-temporary.
        created.Status = FileSystemChangeEventStatus.InferredAsTemporaryChange;

        Assert.True(created.IsCancelled);
        Assert.True(changed.IsPostTemporaryEvent());

        var first = Change(FileSystemChangeTypes.Created, "/a/report.docx", 0);
        var last = Change(FileSystemChangeTypes.Changed, "/a/report.docx", 1, first);
        // Ending only the last event is enough for the first one to report published as well.
        last.End(FileSystemChangeEventStatus.InferredAsFinal);

        Assert.True(last.IsPublished);
        Assert.True(first.IsPublished);
    }
}
