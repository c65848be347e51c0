using System.Windows;
using System.Windows.Input;

namespace Obravik;

/// <summary>
/// 로그인 창. 회원 아이디·비밀번호로 접속 권한을 받아요.
/// 저장된 토큰이 있으면 바로 다음 창으로 가요.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly ObravikApi _api = new();
    private bool _busy;

    public LoginWindow()
    {
        InitializeComponent();
        IdBox.Text = App.Settings.MemberId;

        // The engine warning is shown first so it stays visible while a saved token is tried.
        Loaded += async (_, _) =>
        {
            // 엔진 파일이 없으면 연결 버튼은 아무 일도 하지 못한다 — 눈에 보이게 말해 둔다
            if (!Engine.EngineFilesPresent)
                ShowMsg("엔진 파일이 없어요", "프로그램 폴더의 engine\\sing-box.exe 와 wintun.dll 이 필요해요. 프로그램을 다시 설치해 주세요.");

            var token = App.Settings.GetToken();
            if (token != null)
                await EnterAsync(token, fresh: false);
            else if (IdBox.Text.Length > 0)
                PwBox.Focus();
            else
                IdBox.Focus();
        };
    }

    private async void PwBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await TryLoginAsync();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await TryLoginAsync();

    private async Task TryLoginAsync()
    {
        // Enter and the button both reach here; the flag stops a second login while one is
        // running.
        if (_busy) return;
        var id = IdBox.Text.Trim();
        var pw = PwBox.Password;
        if (id.Length == 0 || pw.Length == 0)
        {
            ShowMsg("아이디와 비밀번호를 입력해 주세요", "");
            return;
        }
        Busy(true, "로그인하는 중");
        try
        {
            var token = await _api.LoginAsync(id, pw);
            App.Settings.MemberId = id;
            App.Settings.SetToken(token);
            App.Settings.Save();
            // Settings are saved before fetching the profile so the token survives even if
            // entering fails.
            await EnterAsync(token, fresh: true);
        }
        catch (ApiException ex)
        {
            ShowMsg("로그인하지 못했어요", ex.Message);
            Busy(false, "");
        }
        catch (Exception ex)
        {
            ShowMsg("로그인하지 못했어요", ex.Message);
            Busy(false, "");
        }
    }

    /// <summary>토큰으로 접속 정보·구독 주소를 받아 메인 창을 열어요. 이미 만료된 토큰이면 다시 로그인시켜요.</summary>
    private async Task EnterAsync(string token, bool fresh)
    {
        Busy(true, "접속 정보를 받는 중");
        try
        {
            var data = await _api.ProfileAsync(token);
            var info = ProfileInfo.From(data);

            // 접속 권한이 없으면 자동으로 발급한다 — 앱에 '접속 권한 받기' 칸이 따로 없어요
            if (info.Eligible && info.SubscriptionUrl.Length == 0)
            {
                Busy(true, "접속 정보를 준비하는 중");
                // Activation errors are swallowed; the second profile request still decides
                // whether the URL is now present.
                try { await _api.EnableAsync(token); } catch { /* 발급 실패는 다음 시도에서 다시 붙는다 */ }
                data = await _api.ProfileAsync(token);
                info = ProfileInfo.From(data);
            }

            // The previous URL must be read before ProfileJson is overwritten, otherwise the
            // change check would always match.
            var prevUrl = ProfileInfo.UrlOf(App.Settings.ProfileJson);
            App.Settings.ProfileJson = data.GetRawText();   // 서버가 준 접속 정보를 그대로 보관
            App.Settings.Save();

            // 주소가 바뀌었을 때나 새로 로그인했을 때만 받아 온다
            if (info.Ready && (fresh || !App.Engine.HasSubscription || prevUrl != info.SubscriptionUrl))
                await App.Engine.FetchSubscriptionAsync(info.SubscriptionUrl);

            new MainWindow(info, null).Show();
            Close();
        }
        catch (ApiException ex) when (ex.Status == 401)
        {
            App.Settings.ClearSession();
            ShowMsg("다시 로그인해 주세요", "로그인 정보가 만료됐어요.");
            Busy(false, "");
        }
        catch (Exception ex)
        {
            // 저장된 토큰으로 들어오다 실패하면 마지막 접속 정보로라도 연다
            if (!fresh && App.Settings.ProfileJson != null)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(App.Settings.ProfileJson);
                new MainWindow(
                    ProfileInfo.From(doc.RootElement),
                    "서버에 연결하지 못해 마지막 정보로 열었어요.").Show();
                Close();
                return;
            }
            ShowMsg("접속 정보를 받지 못했어요", ex.Message);
            Busy(false, "");
        }
    }

    private void Busy(bool on, string text)
    {
        _busy = on;
        LoginButton.IsEnabled = !on;
        IdBox.IsEnabled = !on;
        PwBox.IsEnabled = !on;
        LoginButton.Content = on ? text : "로그인";
        // Starting work hides any earlier message so old errors do not linger during a new
        // attempt; while the engine files are missing the box stays, so their warning does too.
        if (on && Engine.EngineFilesPresent) MsgBox.Visibility = Visibility.Collapsed;
    }

    private void ShowMsg(string title, string detail)
    {
        MsgTitle.Text = title;
        MsgDetail.Text = detail;
        MsgDetail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MsgBox.Visibility = Visibility.Visible;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // 열린 창이 하나도 남지 않으면 프로그램을 끝낸다
        if (Application.Current.Windows.Count == 0) Application.Current.Shutdown();
    }
}
