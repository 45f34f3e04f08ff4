/*
 * The two plain data types that every part shares: a theme (a name, whether Windows ships it, and
 * one pointer path per role) and the 17 pointer roles in Windows' own scheme order.
 */

/// <summary>テーマ 1 つ。Paths は Roles と同じ並びで 17 個、空文字は「Windows 標準」。</summary>
class Theme
{
    public string Name;
    public bool IsSystem;
    public string[] Paths = new string[17];
}

/// <summary>カーソルの役割。Keys は HKCU\Control Panel\Cursors の値の名前、Labels は Windows の呼び名。</summary>
static class Roles
{
    public static readonly string[] Keys =
    {
        "Arrow", "Help", "AppStarting", "Wait", "Crosshair", "IBeam", "NWPen", "No", "SizeNS",
        "SizeWE", "SizeNWSE", "SizeNESW", "SizeAll", "UpArrow", "Hand", "Pin", "Person"
    };
    public static readonly string[] Labels =
    {
        "通常の選択", "ヘルプの選択", "バックグラウンドで作業中", "待ち状態", "領域選択", "テキスト選択",
        "手書き", "利用不可", "上下に拡大/縮小", "左右に拡大/縮小", "斜めに拡大/縮小 1", "斜めに拡大/縮小 2",
        "移動", "代替選択", "リンクの選択", "場所の選択", "ユーザーの選択"
    };
}
