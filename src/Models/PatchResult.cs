/*
 * Outcome of a patch run: a status, a count of updated files and optional error text.
 */
namespace PriviDor.Models;

public enum PatchStatus
{
    UpToDate,
    Updated,
    GameRunning,
    Failed
}

public sealed record PatchResult(PatchStatus Status, int FilesUpdated = 0, string? Error = null);
