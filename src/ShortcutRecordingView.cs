/*
 * Records one keyboard shortcut for an action by filtering application messages while focus is
 * inside the view. Entering installs the filter; leaving or destroying the handle removes it and
 * drops any pending chord. A key-down stores the chord with the current modifiers and shows it.
 * The matching key-up reports it through the finish callback, with Escape or Alt+F4 reported as
 * null. The two buttons call finish directly with Unassigned or null.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace FahrerApp; internal sealed class ShortcutRecordingView:TableLayoutPanel,IMessageFilter{private const string Prompt="Jetzt die gewünschte Taste oder Kombination drücken.";private readonly Action<OverlayShortcut?> finish;private Keys pending;private bool listening;[DllImport("user32.dll")]private static extern bool IsChild(IntPtr parent,IntPtr child);[DllImport("user32.dll")]private static extern short GetKeyState(int key);internal TextBox Input{get;}internal ShortcutRecordingView(string action,OverlayShortcut current,Action<OverlayShortcut?> finish){this.finish=finish;Dock=DockStyle.Fill;Padding=new(12);AccessibleName=action+" · Taste aufnehmen";AutoScroll=true;ColumnCount=1;RowCount=3;ColumnStyles.Add(new(SizeType.Percent,100));RowStyles.Add(new(SizeType.AutoSize));RowStyles.Add(new(SizeType.Percent,100));RowStyles.Add(new(SizeType.AutoSize));Controls.Add(new Label{AutoSize=true,Text=$"{action} · Bisher: {current}"},0,0);Input=new(){ReadOnly=true,AccessibleName="Neue Taste für "+action,Text=Prompt,Dock=DockStyle.Top,TabIndex=0};Controls.Add(Input,0,1);FlowLayoutPanel buttons=new(){Dock=DockStyle.Fill,AutoSize=true,TabIndex=1};var clear=new Button{Text="Belegung entfernen",AutoSize=true};var cancel=new Button{Text="Abbrechen",AutoSize=true,TabIndex=1};clear.Click+=(_,_)=>finish(OverlayShortcut.Unassigned);cancel.Click+=(_,_)=>finish(null);buttons.Controls.AddRange(new Control[]{clear,cancel});Controls.Add(buttons,0,2);}
protected override void OnEnter(EventArgs e)
{
    base.OnEnter(e);
    // The listening flag stops repeated focus entries from adding the same filter twice;
    // StopListening clears it so a later entry adds it again.
    if(listening)return;
    listening=true;
    Application.AddMessageFilter(this);
}

protected override void OnHandleDestroyed(EventArgs e)
{
    StopListening();
    base.OnHandleDestroyed(e);
}

protected override void OnLeave(EventArgs e)
{
    StopListening();
    // Resets the prompt so a reserved-key or pending-chord text doesn't stay after focus leaves.
    Input.Text=Prompt;
    base.OnLeave(e);
}

private void StopListening()
{
    if(!listening)return;
    Application.RemoveMessageFilter(this);
    listening=false;
    pending=Keys.None;
}

public bool PreFilterMessage(ref Message m)
{
    // Only key-down and key-up messages, including the system variants sent while Alt is held, are
    // handled, and only when they target this view or a child.
    bool key=m.Msg is 0x100 or 0x101 or 0x104 or 0x105;
    if(!key||!ContainsFocus||m.HWnd!=Handle&&!IsChild(Handle,m.HWnd))return false;
    Keys virtualKey=(Keys)(int)m.WParam&Keys.KeyCode;
    bool release=m.Msg is 0x101 or 0x105;
    if(release)
    {
        // The chord completes only when its main key is released; releasing a modifier first is
        // swallowed and recording keeps waiting. For example, Ctrl+K stores Control|K, and the K
        // key-up finishes with it.
        if(pending!=Keys.None&&(pending&Keys.KeyCode)==virtualKey)
        {
            Keys chord=pending;pending=Keys.None;finish(IsCancelKey(chord)?null:new OverlayShortcut(chord));
        }
        return true;
    }
    // Auto-repeat (lParam bit 30), further presses while a chord is pending and lone modifiers are
    // swallowed without changing the chord.
    // Mono sets bit 30 on every key-down it makes from X events, so there it cannot tell a repeat.
    bool repeat=((long)m.LParam&0x40000000)!=0&&Environment.OSVersion.Platform==PlatformID.Win32NT;
    if(pending!=Keys.None||repeat||OverlayShortcut.IsModifier(virtualKey))return true;
    Keys value=virtualKey|ModifierKeys;
    // A held Windows key is treated as reserved, because ModifierKeys doesn't include it; so is
    // any chord CanAssign rejects. Nothing is stored, so the next press is tried fresh.
    if(GetKeyState((int)Keys.LWin)<0||GetKeyState((int)Keys.RWin)<0||!OverlayShortcut.CanAssign(value))
    {
        Input.Text="Diese Taste ist reserviert. Bitte eine andere drücken.";
        return true;
    }
    pending=value;
    // Escape and Alt+F4 also wait for release, so a cancel takes effect on key-up like any other
    // chord.
    Input.Text=IsCancelKey(value)?"Zum Abbrechen Taste loslassen.":new OverlayShortcut(value)+" · Taste loslassen";
    return true;
}

private static bool IsCancelKey(Keys chord)=>chord==Keys.Escape||chord==(Keys.Alt|Keys.F4);}
