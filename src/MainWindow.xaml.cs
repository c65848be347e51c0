/*
 * Main connected-state window that mirrors the engine's state in status text, buttons and a tray
 * icon, polls the entry list, and refreshes or takes over the profile through the API. Engine
 * state changes arrive through OnEngineState, which moves to the UI thread and rebuilds the
 * visible controls for each state. The Refresh and Takeover handlers call it again when they
 * finish, so the buttons reflect the cleared _busy flag. While Started, a five-second timer polls
 * entries and, at most once a minute, probes the subscription URL, stopping the engine on 404 or
 * 410. Closing either hides the window to the tray or unhooks the engine and disposes the tray,
 * and it shuts the app down when this is the last window.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;

namespace Obravik
{
    /// <summary>접속 화면.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// API client used for profile, enable, takeover and release requests.
        /// </summary>
        private readonly ObravikApi _api = new ObravikApi();
        /// <summary>
        /// Started only on entering Started and stopped on Stopped or close; each tick polls
        /// entries and then runs the seat check, which throttles itself to one probe per 60 s, so
        /// this 5 s interval mainly paces the entry list.
        /// </summary>
        private readonly DispatcherTimer _pollTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Current profile. It is replaced after a successful refresh or takeover and is read by
        /// every state render for Ready, DeviceFull and the messages.
        /// </summary>
        private ProfileInfo _info;
        /// <summary>
        /// Built once in SetupTray. Either may stay null if the image resource fails to load, and
        /// then the system application icon is used instead.
        /// </summary>
        private Icon _iconOff, _iconOn;
        private readonly NotifyIcon _tray = new NotifyIcon();
        /// <summary>
        /// Set before a deliberate Close so Window_Closing skips hiding to the tray and the quit
        /// prompt, and so RestoreFromTray refuses to reopen the window.
        /// </summary>
        private bool _exit;    // 진짜 종료(창 닫기 → 로그인 창으로)
        /// <summary>
        /// Set in Window_Closing once the close is going through; from then on, minimizing no
        /// longer hides to the tray and tray restore is blocked.
        /// </summary>
        private bool _closed;  // Window.Close() 호출 뒤
        /// <summary>
        /// Stays false while the constructor loads the checkbox values, so Setting_Changed ignores
        /// the Checked events raised by that initialization and doesn't save.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True while a refresh or takeover request is in flight; the Stopped rendering keeps
        /// Connect, Refresh and Takeover disabled while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Replacing ItemsSource and clearing SelectedIndex raise SelectionChanged; this flag makes
        /// the handler ignore them instead of treating them as a user pick and sending a select
        /// request.
        /// </summary>
        private bool _updatingList;
        /// <summary>
        /// MinValue lets the first seat check after connecting go through immediately.
        /// </summary>
        private System.DateTime _lastSeatCheck = System.DateTime.MinValue;
        /// <summary>
        /// Last entry list fetched. It is null when stopped or before the first successful poll,
        /// and then the hint is shown instead of the list.
        /// </summary>
        private EntryGroup _group;

        /// <summary>
        /// offlineNote: 세션 복원 시 접속 정보를 다시 받지 못했으면 넘겨주는 안내.
        /// </summary>
        public MainWindow(ProfileInfo info, string offlineNote = null)
        {
            InitializeComponent();
            _info = info;
            VersionText.Text = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
            AutoConnectCheck.IsChecked = App.Settings.ConnectOnStart;
            TrayCheck.IsChecked = App.Settings.CloseToTray;
            _ready = true;

            ApplyProfile();
            SetupTray();

            // Subscribed before the initial render so no transition is missed; Window_Closing
            // removes the handler.
            App.Engine.StateChanged += OnEngineState;
            _pollTimer.Tick += async (_, _) =>
            {
                await PollEntriesAsync();
                await CheckSeatAsync();
            };

            // Renders the engine's current state at once, since the engine may already be running
            // when this window opens; the empty detail suppresses the failure message.
            OnEngineState(App.Engine.State, "");

            if (offlineNote != null) ShowMsg("알림", offlineNote);

            // Auto-connect waits for Loaded so the window is shown first. It runs only with a
            // ready profile and an idle engine, so a running connection is not restarted.
            Loaded += (_, _) =>
            {
                if (App.Settings.ConnectOnStart && _info.Ready && App.Engine.State == EngineState.Stopped)
                    App.Engine.Start();
            };
        }

        // ---------------- 화면 상태 ----------------

        private void ApplyProfile()
        {
            // Copies the profile and the stored member id into the header. Empty IP or expiry
            // values show a dash, and the expiry suffix is added only when a date is present.
            BrandMark.Text = _info.BrandMark;
            BrandName.Text = _info.BrandName;
            AccountText.Text = App.Settings.MemberId;
            IpText.Text = _info.FixedIp.Length > 0 ? _info.FixedIp : "—";
            ExpiryText.Text = _info.ExpiresAt.Length > 0 ? _info.ExpiresAt + " 까지" : "—";
            Title = "한가람 · " + _info.BrandName;
        }

        /// <summary>
        /// Rebuilds the controls for an engine state. On Stopped, a non-empty detail is shown as
        /// the failure reason; on Starting, it replaces the default sub-line.
        /// </summary>
        private void OnEngineState(EngineState s, string detail)
        {
            // The engine event may be raised off the UI thread, so the call is re-queued on the
            // dispatcher with the same arguments and this invocation returns.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new System.Action(() => OnEngineState(s, detail))); return; }

            bool ready = _info.Ready;
            // Reset first; only the Stopped case with every device slot in use shows it again.
            TakeoverButton.Visibility = Visibility.Collapsed;
            switch (s)
            {
                case EngineState.Stopped:
                    _pollTimer.Stop();
                    // Dropping the list makes RenderEntries show the hint while disconnected.
                    _group = null;
                    RenderEntries();
                    // When the profile is not ready, the title prefers device-full over no fixed
                    // IP, and the sub-line uses the server message first, then the note, then a
                    // fixed hint.
                    if (!ready)
                    {
                        SetStatus((Brush)FindResource("Bad"), _info.DeviceFull ? "기기 대수를 모두 쓰고 있어요" : "사용 중인 고정IP가 없어요",
                            _info.Message.Length > 0 ? _info.Message : _info.Note.Length > 0 ? _info.Note : "홈페이지에서 고정IP를 신청하거나 기간을 연장해 주세요.");
                    }
                    else SetStatus((Brush)FindResource("Idle"), "연결 안 됨", "");

                    // With every device slot in use, Takeover replaces Connect; e.g. Ready false
                    // and DeviceFull true shows only Takeover. Ready false with DeviceFull false
                    // shows Connect but disabled.
                    bool full = !ready && _info.DeviceFull;
                    ConnectButton.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
                    DisconnectButton.Visibility = Visibility.Collapsed;
                    TakeoverButton.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
                    TakeoverButton.IsEnabled = !_busy;
                    ConnectButton.IsEnabled = ready && !_busy;
                    ConnectButton.Content = "접속";
                    RefreshButton.IsEnabled = !_busy;
                    // A non-empty detail on Stopped is the engine's reason for failing to connect.
                    if (detail.Length > 0) ShowMsg("접속하지 못했어요", detail);
                    SetTray(false);
                    break;

                case EngineState.Starting:
                    // During Starting, Disconnect doubles as a cancel button.
                    SetStatus((Brush)FindResource("Warn"), "연결 중…", detail.Length > 0 ? detail : "접속점 찾는 중");
                    ConnectButton.Visibility = Visibility.Collapsed;
                    DisconnectButton.Visibility = Visibility.Visible;
                    DisconnectButton.Content = "취소";
                    RefreshButton.IsEnabled = false;
                    HideMsg();
                    break;

                case EngineState.Started:
                    SetStatus((Brush)FindResource("Ok"), "연결됨", "내 고정IP로 연결됨");
                    ConnectButton.Visibility = Visibility.Collapsed;
                    DisconnectButton.Visibility = Visibility.Visible;
                    DisconnectButton.Content = "접속 끊기";
                    RefreshButton.IsEnabled = false;
                    HideMsg();
                    // Polling starts here, and the first poll is fired without awaiting so the
                    // list appears before the first 5 s tick.
                    _pollTimer.Start();
                    _ = PollEntriesAsync();
                    SetTray(true);
                    break;

                case EngineState.Stopping:
                    SetStatus((Brush)FindResource("Warn"), "끊는 중…", "");
                    // Disabled to prevent a second stop while one is in progress.
                    DisconnectButton.IsEnabled = false;
                    break;
            }

            // Every state other than Stopping re-enables Disconnect, undoing the Stopping case.
            if (s != EngineState.Stopping) DisconnectButton.IsEnabled = true;
        }

        private void SetStatus(Brush dot, string title, string sub)
        {
            Dot.Fill = dot;
            StatusTitle.Text = title;
            StatusSub.Text = sub;
            // An empty sub collapses the second status line.
            StatusSub.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------- 접속 버튼 ----------------

        private void Connect_Click(object sender, RoutedEventArgs e) => App.Engine.Start();
        /// <summary>
        /// Like Connect, this only forwards to the engine; the UI changes when the engine raises
        /// StateChanged.
        /// </summary>
        private void Disconnect_Click(object sender, RoutedEventArgs e) => App.Engine.Stop();

        // ---------------- 접속점 ----------------

        private async Task PollEntriesAsync()
        {
            // A null result leaves the previous list and _group unchanged.
            EntryGroup g = await App.Engine.GetEntriesAsync();
            if (g == null) return;
            _group = g;
            RenderEntries();

            // While connected, the sub-line shows the selected entry, e.g. "Name · 42 ms"; a delay
            // of 0 or less shows the name alone.
            EntryItem cur = g.Items.FirstOrDefault(i => i.Selected);
            if (App.Engine.State == EngineState.Started && cur != null)
                StatusSub.Text = cur.Delay > 0 ? cur.Name + " · " + cur.Delay + " ms" : cur.Name;
        }

        /// <summary>
        /// Shared client for seat probes. The 10 s timeout turns a hung request into an exception,
        /// and that skips the check.
        /// </summary>
        private static readonly System.Net.Http.HttpClient SeatHttp = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(10) };

        /// <summary>
        /// 접속 중에 구독 주소가 끊겼는지(기간 끝·이 기기 자리 사라짐) 1분에 한 번 확인해요.
        /// 404/410 일 때만 연결을 풀어요.
        /// </summary>
        private async Task CheckSeatAsync()
        {
            // Probes run only while connected and only when a subscription URL exists.
            if (App.Engine.State != EngineState.Started || _info.SubscriptionUrl.Length == 0) return;
            // With 5 s ticks, about one tick in twelve passes. The timestamp is updated before the
            // request, so a slow or failing probe still waits a full minute before the next one.
            if (System.DateTime.UtcNow - _lastSeatCheck < System.TimeSpan.FromSeconds(60)) return;
            _lastSeatCheck = System.DateTime.UtcNow;

            int code;
            // Only the status code is used, and the response is disposed at once. Any exception,
            // including a timeout, leaves the connection as it is.
            try { using var r = await SeatHttp.GetAsync(_info.SubscriptionUrl + "?check=1"); code = (int)r.StatusCode; }
            catch { return; }                                   // 오프라인 등 — 그대로 둬요
            // Every other code, including server errors, keeps the connection.
            if (code != 404 && code != 410) return;
            // Checked again after the await because the engine may have stopped in the meantime;
            // then there is no second stop and no message.
            if (App.Engine.State != EngineState.Started) return;

            string title, detail;
            // The messages treat 410 as an ended period and 404 as this device's seat being gone.
            if (code == 410)
            {
                title = "사용 기간이 끝나 연결을 풀었어요";
                detail = "홈페이지에서 기간을 연장해 주세요.";
            }
            else
            {
                title = "이 기기 자리가 없어져 연결을 풀었어요";
                detail = "다른 기기가 「이 기기에서 쓰기」로 가져갔거나 이 PC 가 지워졌어요. 「접속 정보 다시 받기」를 눌러 주세요.";
            }

            // The Stopped rendering doesn't hide messages, so this notice stays visible after the
            // engine stops.
            App.Engine.Stop();
            ShowMsg(title, detail);
            // Balloon failures are ignored; the in-window message already carries the notice.
            try { _tray.ShowBalloonTip(8000, "한가람 · " + title, detail, ToolTipIcon.Warning); } catch { }
        }

        private void RenderEntries()
        {
            _updatingList = true;
            try
            {
                // Each item is wrapped in a new EntryRow; a null group sets ItemsSource to null.
                EntryList.ItemsSource = _group?.Items.Select(i => new EntryRow(i)).ToList();
                // Cleared on every render so that a click on any row, even the one chosen before,
                // still raises SelectionChanged.
                EntryList.SelectedIndex = -1;
                bool has = _group != null;
                EntryList.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
                EntryHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
                // While connected with no list yet, the hint says it is loading; otherwise it
                // explains how to pick an entry.
                EntryHint.Text = App.Engine.State == EngineState.Started
                    ? "접속점 목록을 불러오는 중"
                    : "접속하면 접속점을 고를 수 있어요.\n기본은 자동(응답이 가장 빠른 곳)이에요.";
                TestButton.IsEnabled = has;
            }
            finally { _updatingList = false; }
        }

        private async void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic changes and deselection are ignored. A picked row's Tag goes to the
            // engine, then the re-fetch re-renders the list and clears the selection again.
            if (_updatingList || !(EntryList.SelectedItem is EntryRow row)) return;
            await App.Engine.SelectEntryAsync(row.Item.Tag);
            await PollEntriesAsync();
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            // The finally restores the label and re-enables the button only if a list exists, even
            // when the test or the poll throws.
            TestButton.IsEnabled = false;
            TestButton.Content = "측정 중…";
            try { await App.Engine.TestEntriesAsync(); await PollEntriesAsync(); }
            finally
            {
                TestButton.Content = "속도 측정";
                TestButton.IsEnabled = _group != null;
            }
        }

        // ---------------- 접속 정보 갱신 / 진단 ----------------

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // When no token is stored or it can't be decrypted, the click does nothing.
            string token = App.Settings.GetToken();
            if (token == null) return;
            // _busy keeps OnEngineState from re-enabling these buttons if the engine changes state
            // during the request.
            _busy = true;
            RefreshButton.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            RefreshButton.Content = "받는 중…";
            try
            {
                var profile = await _api.ProfileAsync(token);
                var info = ProfileInfo.From(profile);
                // 쓸 수 있는데 구독 주소가 없으면 켜 달라고 한 뒤 한 번 더 받아 봐요.
                if (info.Eligible && info.SubscriptionUrl.Length == 0)
                {
                    // An enable failure is ignored; the second profile fetch decides what is
                    // stored.
                    try { await _api.EnableAsync(token); } catch { }
                    profile = await _api.ProfileAsync(token);
                    info = ProfileInfo.From(profile);
                }
                // The raw profile is saved only after every fetch has succeeded, so a failed
                // refresh keeps the previously stored profile.
                App.Settings.ProfileJson = profile.GetRawText();
                App.Settings.Save();
                _info = info;
                ApplyProfile();
                // The subscription is fetched only for a ready profile. If it fails, the general
                // catch reports it, but _info has already been replaced.
                if (info.Ready) await App.Engine.FetchSubscriptionAsync(info.SubscriptionUrl);
                ShowMsg("접속 정보를 새로 받았어요", "", ok: true);
            }
            catch (ApiException ex) when (ex.Status == 401) { await ForceLogoutAsync("로그인 정보가 만료됐어요. 다시 로그인해 주세요."); }
            catch (System.Exception ex) { ShowMsg("접속 정보를 받지 못했어요", ex.Message); }
            finally
            {
                // Runs on success and failure alike: it re-renders with the current engine state
                // so the buttons follow the new profile and the cleared _busy.
                _busy = false;
                RefreshButton.Content = "접속 정보 다시 받기";
                OnEngineState(App.Engine.State, "");
            }
        }

        private async void Takeover_Click(object sender, RoutedEventArgs e)
        {
            string token = App.Settings.GetToken();
            if (token == null) return;
            // Falls back to a generic label when the profile names no device.
            string other = _info.TakeoverDevice.Length > 0 ? _info.TakeoverDevice : "다른 기기";
            if (MessageBox.Show(this, "「" + other + "」 연결이 끊기고 이 PC 에서 씁니다.", "이 PC 에서 쓸까요?",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            _busy = true;
            TakeoverButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            try
            {
                // The takeover response is a profile, stored and applied as in Refresh_Click. The
                // engine is not started here; the user still presses Connect.
                var profile = await _api.TakeoverAsync(token);
                var info = ProfileInfo.From(profile);
                App.Settings.ProfileJson = profile.GetRawText();
                App.Settings.Save();
                _info = info;
                ApplyProfile();
                if (info.Ready) await App.Engine.FetchSubscriptionAsync(info.SubscriptionUrl);
                ShowMsg("이 PC 에서 쓸 수 있어요", "「접속」을 눌러 주세요.", ok: true);
            }
            catch (ApiException ex) when (ex.Status == 401) { await ForceLogoutAsync("로그인 정보가 만료됐어요. 다시 로그인해 주세요."); }
            catch (System.Exception ex) { ShowMsg("넘겨받지 못했어요", ex.Message); }
            finally { _busy = false; OnEngineState(App.Engine.State, ""); }
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "접속이 끊기고 접속 정보가 이 PC 에서 지워져요.", "로그아웃할까요?",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            // The user confirmed, so no reason is passed, and ForceLogoutAsync also releases the
            // token on the server.
            await ForceLogoutAsync();
        }

        /// <summary>
        /// 로그아웃 — 로그인 창으로 돌아가요.
        /// reason 이 있으면(세션 만료 등) 로그인 창에서 그 사유를 한 번 보여 줘요.
        /// </summary>
        private async Task ForceLogoutAsync(string reason = null)
        {
            // The engine is stopped before the token, profile and subscription are cleared.
            App.Engine.Stop();
            if (reason == null)     // 사용자가 직접 누른 로그아웃이면 서버에서 풀어 줘요(만료 상황에선 생략)
            {
                string token = App.Settings.GetToken();
                // Release is best-effort and must run before ClearSession erases the token.
                if (token != null) try { await _api.ReleaseAsync(token); } catch { }
            }
            await Task.Delay(300);
            App.Engine.RemoveSubscription();
            App.Settings.ClearSession();
            // _exit lets the Close below pass Window_Closing without hiding to the tray or asking
            // for confirmation.
            _exit = true;
            // The login window opens before this one closes, so Window_Closing sees more than one
            // window and doesn't shut the application down.
            var login = new LoginWindow();
            login.Show();
            DisposeTray();
            Close();
            // The reason box is owned by the login window because this window has just closed.
            if (reason != null)
                MessageBox.Show(login, reason, "한가람", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- 설정 ----------------

        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            App.Settings.ConnectOnStart = AutoConnectCheck.IsChecked == true;
            App.Settings.CloseToTray = TrayCheck.IsChecked == true;
            App.Settings.Save();
        }

        // ---------------- 메시지 상자 ----------------

        private void ShowMsg(string title, string detail, bool ok = false)
        {
            MsgTitle.Text = title;
            MsgDetail.Text = detail;
            MsgDetail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            MsgTitle.Foreground = (Brush)FindResource(ok ? "Ok" : "Bad");
            // Success uses a fixed light green background; failure uses the BadSoft resource.
            MsgBox.Background = ok ? new SolidColorBrush(Color.FromRgb(0xE3, 0xF4, 0xEA)) : (Brush)FindResource("BadSoft");
            MsgBox.Visibility = Visibility.Visible;
        }

        private void HideMsg() => MsgBox.Visibility = Visibility.Collapsed;
        private void MsgClose_Click(object sender, RoutedEventArgs e) => HideMsg();

        // ---------------- 트레이 ----------------

        private void SetupTray()
        {
            try
            {
                // Both tray icons come from one base image. Any load failure leaves them null, and
                // the system application icon stands in.
                using (var stream = Application.GetResourceStream(new System.Uri("pack://application:,,,/Assets/tray_base.png")).Stream)
                using (var bmp = new Bitmap(stream))
                {
                    _iconOff = MakeTrayIcon(bmp, null);
                    _iconOn = MakeTrayIcon(bmp, System.Drawing.Color.FromArgb(0x1E, 0x8F, 0x5A));
                }
            }
            catch { }
            _tray.Icon = _iconOff ?? SystemIcons.Application;
            _tray.Text = "한가람 - 연결 안 됨";
            _tray.Visible = true;
            // Double-click and the Open menu item both call RestoreFromTray.
            _tray.DoubleClick += (_, _) => RestoreFromTray();

            var menu = new ContextMenuStrip();
            menu.Items.Add("열기", null, (_, _) => RestoreFromTray());
            menu.Items.Add("종료", null, (_, _) =>
            {
                // Quit sets _exit so Close skips tray hiding and the prompt, then shuts the
                // application down even if other windows are open.
                _exit = true;
                Close();
                Application.Current.Shutdown();
            });
            _tray.ContextMenuStrip = menu;
        }

        private void SetTray(bool on)
        {
            try
            {
                _tray.Icon = on ? (_iconOn ?? SystemIcons.Application) : (_iconOff ?? SystemIcons.Application);
                // While connected, the tooltip includes the fixed IP.
                _tray.Text = on ? "한가람 - 연결됨 " + _info.FixedIp : "한가람 - 연결 안 됨";
            }
            catch { }
        }

        /// <summary>
        /// Draws the base image into a 32×32 canvas with a 1 px margin, optionally adds a status
        /// dot, and returns an Icon that doesn't depend on the temporary handle.
        /// </summary>
        private static Icon MakeTrayIcon(Bitmap src, System.Drawing.Color? dot)
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(System.Drawing.Color.Transparent);
                    g.DrawImage(src, 1, 1, 30, 30);
                    if (dot != null)
                    {
                        using (var ring = new SolidBrush(System.Drawing.Color.White))
                        using (var fill = new SolidBrush(dot.Value))
                        {
                            // A white 15 px circle at 17,17 with an 11 px colored dot at 19,19
                            // inside leaves a 2 px white ring in the bottom-right corner; 17 + 15
                            // reaches the canvas edge at 32.
                            g.FillEllipse(ring, 17, 17, 15, 15);
                            g.FillEllipse(fill, 19, 19, 11, 11);
                        }
                    }
                }
                // 트레이 아이콘이 핸들을 잡고 있을 수 있어서 복사본을 만들어요
                var hicon = bmp.GetHicon();
                try
                {
                    using (var icon = System.Drawing.Icon.FromHandle(hicon))
                        return (Icon)icon.Clone();
                }
                finally { DestroyIcon(hicon); }     // 복사본은 제 핸들을 따로 가져요
            }
        }

        /// <summary>
        /// Frees the handle created by GetHicon, which Icon.FromHandle does not take ownership of.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(System.IntPtr handle);

        private void RestoreFromTray()
        {
            if (_exit || _closed) return;       // 종료 중이면 트레이 메뉴가 창을 다시 띄우지 않아요
            // Show, Normal and Activate together bring back a window that is hidden or minimized.
            try { Show(); WindowState = WindowState.Normal; Activate(); }
            catch { /* 창이 닫히는 중이면 무시 */ }
        }

        private void DisposeTray()
        {
            try
            {
                // Hiding the icon first removes it from the notification area before it is
                // disposed.
                _tray.Visible = false;
                _tray.ContextMenuStrip?.Dispose();
                _tray.Dispose();
            }
            catch { }
        }

        // ---------------- 창 닫기 ----------------

        private void Window_StateChanged(object sender, System.EventArgs e)
        {
            // In tray mode, minimizing hides the window completely and leaves only the tray icon.
            if (!_exit && !_closed && WindowState == WindowState.Minimized && App.Settings.CloseToTray)
                Hide();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // In tray mode, an ordinary close becomes a hide. The engine keeps running, and the
            // balloon appears only when connected.
            if (!_exit && App.Settings.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                if (App.Engine.State == EngineState.Started)
                    _tray.ShowBalloonTip(2000, "한가람", "접속은 유지돼요. 트레이 아이콘으로 다시 열 수 있어요.", ToolTipIcon.Info);
                return;
            }

            // Without tray mode, closing while the engine isn't stopped asks first, and declining
            // cancels the close.
            if (App.Engine.State != EngineState.Stopped && !_exit)
            {
                if (MessageBox.Show(this, "프로그램을 끝내면 접속이 끊겨요. 끝낼까요?", "한가람",
                                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // From here the close goes through. The handler is removed and the timer stopped so no
            // callbacks reach the closed window.
            _closed = true;
            App.Engine.StateChanged -= OnEngineState;
            _pollTimer.Stop();
            DisposeTray();
            // Only the last remaining window stops the engine and ends the application; during
            // logout, the open login window keeps it alive.
            if (Application.Current.Windows.Count <= 1)
            {
                App.Engine.Stop();
                Application.Current.Shutdown();
            }
        }
    }
}
