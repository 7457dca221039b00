/*
 * Drives DispatcherLaptop with inbox data shaped like the dashboard's JSON, then clicks labelled
 * areas and checks which callbacks and events fire for prepare, accept, read, delete and reply.
 * Areas repaints the form and reads its private spots list by reflection. Click sends a down/up
 * pair at the centre of the first area with a matching label. Which actions appear depends on the
 * UpdateInbox flags and on message_delete_supported.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace FahrerApp.Tests;

/// <summary>
/// Drives a shown laptop the way GameOverlayWindow does: the pointer arrives through the form's
/// own OnMouseDown/OnMouseUp, at the areas the laptop painted last.
/// </summary>
public class DispatcherLaptopTests
{
    /// <summary>
    /// One dispatch (12), one offer (55), and two messages: 31 is read, and 32 is unread with a
    /// driver reply 40 followed by a dispatcher reply 41. The delete argument only toggles
    /// message_delete_supported.
    /// </summary>
    internal static Inbox Sample(bool delete = true) => JsonSerializer.Deserialize<Inbox>($$"""
        {"v":1,"company_id":4,"user_id":9,"message_replies_supported":true,"message_delete_supported":{{(delete ? "true" : "false")}},
         "dispatches":[{"id":12,"game":"ets2","source_city":"dusseldorf","source_company":"eurogoodies","dest_city":"duisburg",
           "dest_company":"kaarfor","cargo":"beverages","watching":0,"prepared_at":null,"preparation_supported":true}],
         "messages":[{"id":31,"body":"Bitte heute noch nach Berlin.","read_at":"2026-12-16T10:00:00Z"},
           {"id":32,"body":"Ladung in Hamburg wartet.\nRampe 4.","read_at":null,
            "replies":[{"id":40,"body":"Bin unterwegs.","from_driver":true},{"id":41,"body":"Danke!","from_driver":false}]}],
         "offers":[{"id":55,"game":"ets2","source_city":"hamburg","source_company":"tradeaux","dest_city":"berlin",
           "dest_company":"kaarfor","cargo":"furniture"}]}
        """, JsonSerializerOptions.Web)!;

    /// <summary>
    /// First throws if no painted area has exactly this label, so a missing button fails the test
    /// at once. An area at (10,20) sized 100×30 is clicked at (60,35).
    /// </summary>
    private static void Click(Form laptop, string label)
    {
        var area = Areas(laptop).First(s => s.Label == label).Area;
        var at = new MouseEventArgs(MouseButtons.Left, 1, area.X + area.Width / 2, area.Y + area.Height / 2, 0);
        foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
            typeof(Form).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(laptop, [at]);
    }

    private static List<(Rectangle Area, string Label)> Areas(Form laptop)
    {
        // Refresh repaints synchronously so spots holds the areas of the screen now shown, not
        // those of the previous one.
        laptop.Refresh();
        // Area and Label are read by property name, so any element type that exposes both works.
        var spots = (System.Collections.IEnumerable)typeof(DispatcherLaptop).GetField("spots", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(laptop)!;
        return spots.Cast<object>().Select(s => ((Rectangle)s.GetType().GetProperty("Area")!.GetValue(s)!, (string)s.GetType().GetProperty("Label")!.GetValue(s)!)).ToList();
    }

    [Fact]
    public void ClicksReachTheActionOfTheClickedEntry() => Ui.On(() =>
    {
        var reads = new List<int>(); var accepts = new List<int>(); var prepared = new List<int>(); var deleted = new List<(int, int)>();
        using var laptop = new DispatcherLaptop(reads.Add, accepts.Add);
        laptop.PreparationRequested += prepared.Add;
        laptop.DeleteRequested += (id, through) => deleted.Add((id, through));
        laptop.Show();
        // These flags leave the actions enabled; the later call with the second flag false removes
        // Löschen and Antworten.
        laptop.UpdateInbox(Sample(), true, false);
        // Prepares dispatch 12, switches to the offers tab and accepts offer 55, then opens the
        // messages tab ("1 neu" because only 32 is unread), opens 32 and deletes it.
        Click(laptop, "Erneut vorbereiten");
        Click(laptop, "Angebote (1)");
        Click(laptop, "Annehmen");
        Click(laptop, "Nachrichten · 1 neu");
        Click(laptop, "Ladung in Hamburg wartet.");
        Click(laptop, "Löschen");
        Assert.Equal([12], prepared);
        Assert.Equal([55], accepts);
        Assert.Equal([32], reads);
        // Delete reports the message id together with 41, the id of its last reply.
        Assert.Equal([(32, 41)], deleted);

        // A read message is not reported again, and busy or offline disables the actions.
        Click(laptop, "◀ Zurück");
        // Opening message 31, which is already read, adds nothing to reads.
        Click(laptop, "Bitte heute noch nach Berlin.");
        laptop.UpdateInbox(Sample(), false, false);
        Assert.DoesNotContain(Areas(laptop), s => s.Label is "Löschen" or "Antworten");
        Assert.Equal([32], reads);
    });

    [Fact]
    public void DeleteIsOfferedOnlyWhenTheDashboardSupportsIt() => Ui.On(() =>
    {
        using var laptop = new DispatcherLaptop(_ => { }, _ => { });
        laptop.Show();
        laptop.UpdateInbox(Sample(delete: false), true, false);
        Click(laptop, "Nachrichten · 1 neu");
        Click(laptop, "Bitte heute noch nach Berlin.");
        Assert.Contains(Areas(laptop), s => s.Label == "Antworten");
        Assert.DoesNotContain(Areas(laptop), s => s.Label == "Löschen");
    });

    [Fact]
    public void ReplySendsTheEditedText() => Ui.On(() =>
    {
        var sent = new List<string>(); string? draft = null;
        using var laptop = new DispatcherLaptop(_ => { }, _ => { });
        laptop.Show();
        laptop.UpdateInbox(Sample(), true, false);
        // The reply starts from "Bin". The send function fails on its first call and succeeds on
        // its second, so both outcomes are exercised.
        laptop.ReplyRequested += id => laptop.BeginReply(Sample().Messages!.First(m => m.Id == id), "Bin", text => draft = text, body =>
        {
            sent.Add(body);
            return sent.Count == 1 ? Task.FromException(new InvalidOperationException("Dashboard nicht erreichbar.")) : Task.CompletedTask;
        });
        Click(laptop, "Nachrichten · 1 neu");
        Click(laptop, "Bitte heute noch nach Berlin.");
        Click(laptop, "Antworten");
        // Exactly one visible TextBox is expected while a reply is being edited.
        var editor = laptop.Controls.OfType<TextBox>().Single(t => t.Visible);
        Assert.Equal("Bin", editor.Text);
        editor.Text = "Bin gleich da.";
        // Each edit is reported through the draft callback straight away.
        Assert.Equal("Bin gleich da.", draft);

        // A failed send keeps the editor open with its text; the next one closes it.
        Click(laptop, "Senden");
        Assert.True(laptop.Editing);
        Click(laptop, "Senden");
        Assert.Equal(["Bin gleich da.", "Bin gleich da."], sent);
        Assert.False(laptop.Editing);
        // A successful send closes the editor but leaves the last reported draft untouched.
        Assert.Equal("Bin gleich da.", draft);
    });
}
