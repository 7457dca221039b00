/*
 * Compares each polled inbox snapshot with the one before it and returns a German notification
 * text when something new has arrived, or null when nothing has. The last snapshot is kept between
 * calls. Reset clears it, so the next Observe only sets a fresh baseline.
 */
using System.Linq;

namespace FahrerApp;

internal sealed class InboxNotifications
{
    Inbox? previous;
    internal void Reset()
    { previous = null; }
    internal string? Observe(Inbox current)
    {
        var old = previous;
        previous = current;
        // No notice is given for the first snapshot, after a company or driver change, or when the
        // company is 0, yet the current snapshot still becomes the baseline.
        if (old is null || old.Company != current.Company || old.Driver != current.Driver || current.Company == 0)
            return null;
        var oldMessages = (old.Messages ?? System.Array.Empty<DispatchMessage>()).Select(m => m.Id).ToHashSet();
        var oldReplies = (old.Messages ?? System.Array.Empty<DispatchMessage>())
            .SelectMany(m => m.Replies ?? System.Array.Empty<DispatchReply>()).Select(r => r.Id).ToHashSet();
        // A message counts if it is unread and its Id was not there before, or if it has an unread
        // reply not from the driver whose Id is new, so known unread items never notify twice.
        var unreadMessage = (current.Messages ?? System.Array.Empty<DispatchMessage>()).Any(m =>
            (!m.ReadAt.HasValue && !oldMessages.Contains(m.Id)) ||
            (m.Replies ?? System.Array.Empty<DispatchReply>()).Any(r => !r.FromDriver && !r.ReadAt.HasValue && !oldReplies.Contains(r.Id)));
        var oldOffers = (old.Offers ?? System.Array.Empty<DispatchOffer>()).Select(o => o.Id).ToHashSet();
        // Offers are compared by Id only, with no read state.
        var newOffer = (current.Offers ?? System.Array.Empty<DispatchOffer>()).Any(o => !oldOffers.Contains(o.Id));
        if (unreadMessage && newOffer) return "Neue Dispo-Nachricht und neues Auftragsangebot";
        if (unreadMessage) return "Neue Nachricht der Disposition";
        return newOffer ? "Neues persönliches Auftragsangebot" : null;
    }
}
