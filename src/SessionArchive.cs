/*
 * Keeps each session in its own JSON file named by its id and reuses SessionStore for writing and
 * validation. Loading stops at the first unreadable file with an error naming it, leaving the file
 * in place.
 */
using System.IO;

namespace PokerSessionTracker;

public sealed class SessionArchive(string directory)
{
    public void Save(Session session)
    {
        if (session.Id == Guid.Empty) throw new InvalidDataException("Session ID is missing.");
        new SessionStore(Path.Combine(directory, session.Id.ToString("N") + ".json")).Save(session);
    }

    public List<Session> LoadAll()
    {
        if (!Directory.Exists(directory)) return [];
        var sessions = new List<Session>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
            try { sessions.Add(new SessionStore(file).Load()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
            { throw new IOException("Could not read saved session " + Path.GetFileName(file) + ". The file has been preserved.\n" + ex.Message, ex); }
        // Newest first, with the id breaking ties so the order is stable.
        return sessions.OrderByDescending(s => s.Started).ThenBy(s => s.Id).ToList();
    }
}
