using System.Collections.Concurrent;

namespace FenteBex.MAUI.Shared.Services.Apilo;

/// <summary>One Apilo document that cannot be fiscalized, and why.</summary>
/// <param name="At">When it was reported; oldest first on the screen.</param>
public sealed record ApiloDocumentIssue(string DocumentId, string Number, string Reason, DateTimeOffset At);

/// <summary>What the Apilo tab shows when it cannot work as a whole: <see cref="General"/> is
/// one sentence — not connected, a revoked key, several series. Problems with single documents
/// go in <see cref="Documents"/>, one entry per document with its reason and time.</summary>
public sealed class ApiloIssueBoard
{
    private readonly ConcurrentDictionary<string, ApiloDocumentIssue> _documents = new();
    private readonly object _generalLock = new();
    private string? _general;

    public event Action? Changed;

    public string? General
    {
        get
        {
            lock (_generalLock) return _general;
        }
    }

    /// <summary>
    /// A sorted snapshot. Equal times are ordered by id, so the list does not reorder between
    /// reads.
    /// </summary>
    public IReadOnlyList<ApiloDocumentIssue> Documents =>
        _documents.Values.OrderBy(x => x.At).ThenBy(x => x.DocumentId, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Returns true only when a message is now set and differs from before. Clearing fires Changed
    /// but returns false.
    /// </summary>
    public bool SetGeneral(string? message)
    {
        lock (_generalLock)
        {
            // The same message again raises no event, so repeated checks do not redraw the screen.
            if (_general == message) return false;
            _general = message;
        }

        Changed?.Invoke();
        return message != null;
    }

    /// <returns>Whether anything the screen shows has changed.</returns>
    public bool Report(string documentId, string number, string reason, DateTimeOffset at)
    {
        // A repeat of the same reason keeps the first entry and its time, so the document keeps
        // its place on the screen. A new reason replaces the entry and takes the new time.
        if (_documents.TryGetValue(documentId, out var previous)
            && previous.Reason == reason)
        {
            return false;
        }

        _documents[documentId] = new ApiloDocumentIssue(documentId, number, reason, at);
        Changed?.Invoke();
        return true;
    }

    public void Clear(string documentId)
    {
        if (_documents.TryRemove(documentId, out _)) Changed?.Invoke();
    }

    public void Retain(IReadOnlySet<string> documentIds)
    {
        var removed = false;
        // Enumerating a ConcurrentDictionary while removing from it does not throw.
        foreach (var id in _documents.Keys)
        {
            // TryRemove runs only for ids missing from the set, so the other entries are not
            // touched.
            removed |= !documentIds.Contains(id) && _documents.TryRemove(id, out _);
        }

        // Listeners hear one event per call, however many entries went.
        if (removed) Changed?.Invoke();
    }
}
