using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Obravik;

/// <summary>WPF 가 없는 테스트의 App: 실제 App 과 같은 정적 Settings·Engine 만 있어요.</summary>
public static class App
{
    public static Settings Settings { get; } = Settings.Load();
    public static Engine Engine { get; } = new();

    /// <summary>Settings.Dir(ApplicationData)을 이 실행만의 임시 폴더로 돌려요. 없는 폴더면 GetFolderPath 가 "" 를 줘요.</summary>
    [ModuleInitializer]
    internal static void UseTempConfigHome()
    {
        var dir = Directory.CreateTempSubdirectory("obravik-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
