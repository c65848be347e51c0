using System.Windows;
using System.Windows.Media;

namespace Obravik;

/// <summary>
/// 선택창의 한 줄. 엔진이 돌려준 접속점 하나 = 줄 하나.
/// 잿빛은 연결이 안 되는 접속점을 보여 주려고 있어요.
/// </summary>
public sealed class EntryRow
{
    public EntryItem Item { get; }
    public EntryRow(EntryItem i) { Item = i; }

    public string Name => Item.Name;

    /// <summary>'자동 선택에 고정'줄에만 붙는 설명. 다른 줄에는 빈 칸이에요.</summary>
    public string Hint => Item.Tag == "auto" ? "응답이 가장 빠른 접속점을 골라요" : "";

    public Visibility HintVisibility => Hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A dead entry shows its text even when a delay is recorded; a delay of zero or less means not
    /// measured and shows nothing.
    /// </summary>
    public string DelayText => Item.Dead ? "연결 안 됨" : (Item.Delay > 0 ? Item.Delay + " ms" : "");

    /// <summary>
    /// Brushes are looked up in application resources on each read, so the Muted, Ink and Bad keys
    /// must exist or the cast fails.
    /// </summary>
    public Brush NameBrush => Item.Dead
        ? (Brush)Application.Current.Resources["Muted"]
        : (Brush)Application.Current.Resources["Ink"];

    public Brush DelayBrush => Item.Dead
        ? (Brush)Application.Current.Resources["Bad"]
        : (Brush)Application.Current.Resources["Muted"];

    public Visibility CheckVisibility => Item.Selected ? Visibility.Visible : Visibility.Collapsed;
}
