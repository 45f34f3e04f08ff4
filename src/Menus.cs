/*
 * Builds the pop-up menus that MainForm shows for a theme row and the sidebar's footer buttons.
 */
using System;
using System.Windows.Forms;

static class Menus
{
    /// <summary>UI のフォントで作った空のメニュー。</summary>
    public static ContextMenuStrip Make()
    {
        return new ContextMenuStrip { Font = UI.F(10f), ShowImageMargin = false, BackColor = UI.MainBg };
    }

    /// <summary>クリックで action を実行する項目を足す。</summary>
    public static void Item(ContextMenuStrip cm, string text, Action action, bool enabled)
    {
        var it = new ToolStripMenuItem(text) { Enabled = enabled, Padding = new Padding(UI.P(4)) };
        it.Click += (s, e) => action();
        cm.Items.Add(it);
    }
}
