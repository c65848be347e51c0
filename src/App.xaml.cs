using System.Windows;

namespace Obravik;

/// <summary>프로그램의 시작. 설정과 엔진은 프로그램 전체에 하나씩 있어요.</summary>
public partial class App : Application
{
    public static Settings Settings { get; } = Settings.Load();
    public static Engine Engine { get; } = new();
}
