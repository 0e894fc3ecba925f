/*
 * Builds, entirely in code, a WPF panel that handles signing in, registering with a membership
 * code, email code verification, password reset and renewing an expired membership. Once the user
 * is signed in, it shows an overview with profile, redeem, device and update cards. Each Show*
 * method records the view in _mode, clears _root, rebuilds all its controls and reassigns shared
 * fields such as _submitBtn and _noticeBlock. Submit handlers read those fields, await the auth
 * service and choose the next view from the result. Auth events, theme changes, Loaded and
 * SyncWithAuthState all lead back to these methods on the UI thread. In gate mode the overview is
 * never drawn; AuthenticatedSuccessfully is raised instead.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using SydaFen.Services;
using SydaFen.Services.Account;

namespace SydaFen.Views.Hub
{
    /// <summary>
    /// SydaFen 会员服务登录/注册/验证/已登录概览面板。
    /// 界面颜色通过 Desktop.* 动态资源引用。
    /// </summary>
    internal sealed class AccountPanel : UserControl
    {
        /// <summary>
        /// Raised whenever the panel finds or reaches an authenticated session: after a successful
        /// sign-in, sign-up, code verification or renewal, and in gate mode whenever a load, theme
        /// change, rebuild or restore sees IsAuthenticated. Several of these paths can fire for the
        /// same session, so subscribers may receive it more than once.
        /// </summary>
        public event Action? AuthenticatedSuccessfully;

        /// <summary>
        /// Exposes the same instance the panel subscribes to, so a host can query or drive that
        /// service without resolving one of its own.
        /// </summary>
        internal ISupabaseAuthService AuthService => _auth;

        private readonly Grid _root;
        /// <summary>
        /// Chosen once in the constructor and never replaced; the handlers attached in
        /// EnsureSubscribed are bound to this instance's AuthStateChanged.
        /// </summary>
        private readonly ISupabaseAuthService _auth;

        // 支持启动强验证门挂载模式
        private readonly bool _isGateMode;
        /// <summary>
        /// Notice given by the creator. Render, OnLoaded and SyncWithAuthState prefer it over the
        /// service's LastAuthNotice each time they build the login or renewal view, so it can
        /// reappear after later rebuilds.
        /// </summary>
        private readonly string? _initialNotice;

        // 全局 UI 视图状态机
        private string _mode = "login"; // login/register/verify_otp/expired_renewal/overview/admin/forgot_password/reset_password
        /// <summary>
        /// Set by SetBusy and by the overview logout button. Every submit handler returns at once
        /// while it is true, so a second click during an awaited request is ignored.
        /// </summary>
        private bool _isBusy;

        // 避免重复订阅静态 ThemeService.ThemeChanged
        private bool _eventsSubscribed;

        /// <summary>已登录概览卡片实际绘制时的账号 UserId，用于无状态实例差异化刷新。</summary>
        private string? _renderedUserId;

        // 常驻 UI 组件
        private TextBox? _emailBox;
        /// <summary>
        /// Login, register and reset views each create a new PasswordBox and store it here.
        /// ClearSensitiveInputs empties whichever instance is current.
        /// </summary>
        private PasswordBox? _passwordBox;
        /// <summary>
        /// Plain TextBox stacked over _passwordBox in the login view. Only one of the two is
        /// visible at a time, and text is copied between them only when the eye button toggles.
        /// </summary>
        private TextBox? _passwordRevealBox;
        /// <summary>
        /// Tells OnSubmitLoginAsync which of the two login boxes holds the current password. Every
        /// login and register build resets it to false.
        /// </summary>
        private bool _isPasswordRevealed;
        /// <summary>
        /// Kept so the eye button can swap the icon's Data in place rather than replacing the Path.
        /// </summary>
        private Path? _eyeIconPath;
        /// <summary>
        /// Exists only in the reset-password view, where its value must equal the new password.
        /// </summary>
        private PasswordBox? _confirmPasswordBox;
        private TextBox? _inviteCodeBox;
        private TextBox? _renewalCodeBox;
        private TextBox? _otpBox;
        /// <summary>
        /// BuildThemedCheckBox starts it checked. OnSubmitLoginAsync treats a null IsChecked as
        /// true.
        /// </summary>
        private CheckBox? _keepSignedInBox;
        /// <summary>
        /// Recreated by every signed-out view. SetNotice writes into whichever instance is current,
        /// and OnThemeChanged reads its text to carry the message into the rebuilt view.
        /// </summary>
        private TextBlock? _noticeBlock;
        /// <summary>
        /// Points at the submit button of the most recently built view. SetBusy enables, disables
        /// and relabels it.
        /// </summary>
        private Button? _submitBtn;
        private Button? _resendBtn;
        private StackPanel? _passwordStrengthPanel;

        /// <summary>
        /// One timer at a time: StartResendCountdown stops the previous one before creating
        /// another. OnUnloaded stops it, and OnLoaded restarts it while seconds remain.
        /// </summary>
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Seconds left before a resend is allowed. OnResendOtpAsync refuses to act while this is
        /// above zero.
        /// </summary>
        private int _countdownSeconds;
        /// <summary>
        /// Email carried between flows. It prefills the login and forgot-password email boxes and
        /// is the address passed to verify, resend and confirm-reset calls, since those views have
        /// no email box.
        /// </summary>
        private string _targetEmail = string.Empty;

        // 个人资料设置
        private TextBox? _nicknameBox;
        /// <summary>
        /// Profile notice and save button exist only after an overview build, so
        /// OnSaveNicknameAsync null-checks both.
        /// </summary>
        private TextBlock? _profileNotice;
        private Button? _saveNicknameBtn;

        /// <summary>
        /// Service fallback order: the argument, then App.CurrentApp's service, then the service of
        /// Application.Current cast to App; only when all are null is a new SupabaseAuthService
        /// created.
        /// </summary>
        internal AccountPanel(ISupabaseAuthService? authService = null, bool isGateMode = false, string? initialNotice = null)
        {
            _root = new Grid();
            _auth = authService ?? App.CurrentApp?.AuthService ?? ((Application.Current as App)?.AuthService ?? new SupabaseAuthService());
            _isGateMode = isGateMode;
            _initialNotice = initialNotice;

            // 独立验证模式下，铺撑纯白背景底色
            if (_isGateMode)
            {
                _root.Background = Brushes.White;
            }

            // The grid sits in a vertical-only scroller, so tall views such as the overview scroll
            // while width stays bound to the panel. Focusable false keeps Tab from stopping on the
            // scroller itself.
            var scroll = new ScrollViewer
            {
                Content = _root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Background = _isGateMode ? Brushes.White : Brushes.Transparent
            };

            Content = scroll;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // Subscribing and rendering here gives the panel content before Loaded. The
            // _eventsSubscribed flag stops the OnLoaded call from attaching the handlers a second
            // time.
            EnsureSubscribed();
            Render();
        }

        /// <summary>幂等订阅：静态 ThemeService.ThemeChanged 防重复挂载。</summary>
        private void EnsureSubscribed()
        {
            // The flag is needed because the constructor and every Loaded both call this, while
            // Unloaded removes the handlers. Without it each reload would stack another copy of
            // both handlers.
            if (_eventsSubscribed) return;
            _auth.AuthStateChanged += OnAuthStateChanged;
            SydaFen.Services.Appearance.ThemeService.ThemeChanged += OnThemeChanged;
            _eventsSubscribed = true;
        }

        /// <summary>
        /// Detaches on Unloaded so the static ThemeChanged event no longer holds a reference to
        /// this panel or calls into a detached view.
        /// </summary>
        private void UnsubscribeEvents()
        {
            if (!_eventsSubscribed) return;
            _auth.AuthStateChanged -= OnAuthStateChanged;
            SydaFen.Services.Appearance.ThemeService.ThemeChanged -= OnThemeChanged;
            _eventsSubscribed = false;
        }

        /// <summary>
        /// Aligns the visible view with the service. Off the UI thread it re-queues itself with
        /// BeginInvoke and returns. Signed in: gate mode raises the event; otherwise the overview
        /// is rebuilt unless the overview or admin view already shows the same user id. Signed out:
        /// a redeemable session opens renewal unless already there; otherwise login opens unless a
        /// sign-in, registration, verification or reset view is already open.
        /// </summary>
        internal void SyncWithAuthState()
        {
            if (!Dispatcher.CheckAccess())
            {
                // A dispatcher that is shutting down, or whose thread has exited, would never run
                // the queued call, so the call is dropped.
                if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished || !Dispatcher.Thread.IsAlive)
                {
                    return;
                }

                try
                {
                    Dispatcher.BeginInvoke(new Action(SyncWithAuthState));
                }
                catch
                {
                    // 进程关闭竞态下忽略同步转发失败
                }
                return;
            }

            if (_auth.IsAuthenticated)
            {
                if (_isGateMode)
                {
                    AuthenticatedSuccessfully?.Invoke();
                }
                else
                {
                    // Live 渲染一致性：概览/管理台按真实绘制账号差异化刷新，
                    // 避免用 _mode 兜底导致切号/续期/重试后仍展示旧会员信息。
                    var live = _auth.CurrentSession?.User?.Id;
                    // Example: an overview drawn for user A while the session still reports A
                    // returns here; after switching to user B the ids differ and the overview is
                    // redrawn. Two nulls also compare equal under string.Equals.
                    if ((_mode == "overview" || _mode == "admin")
                        && string.Equals(_renderedUserId, live, StringComparison.Ordinal))
                    {
                        return;
                    }
                    ShowOverview();
                }
            }
            else
            {
                if (_auth.CanRedeemCurrentSession)
                {
                    // Skipping when already on renewal avoids recreating the form and discarding a
                    // code being typed.
                    if (_mode != "expired_renewal")
                    {
                        // The creator's notice wins. LastAuthNotice is used only when none was
                        // given.
                        ShowExpiredRenewal(_initialNotice ?? _auth.LastAuthNotice);
                    }
                }
                else if (_mode != "login" && _mode != "register" && _mode != "verify_otp" && _mode != "forgot_password" && _mode != "reset_password") // 不要打断注册或重置中的验证流
                {
                    ShowLogin(_initialNotice ?? _auth.LastAuthNotice);
                }
            }
        }

        /// <summary>
        /// 将启动门 / 单实例 Show-Existing 路径上积累的会话通告同步到本实例渲染态。
        /// 若已通过，则推进启动门；若可续期，则渲染续期视图。
        /// </summary>
        internal void ApplyExternalGateNotice(string? notice)
        {
            // Unlike SyncWithAuthState, this raises AuthenticatedSuccessfully whenever the service
            // is authenticated, in gate mode or not. In the other two cases it rebuilds renewal or
            // login with the given notice even if that view is already showing.
            if (_auth.IsAuthenticated)
            {
                // 直接按当前已认证状态触发完成事件。
                AuthenticatedSuccessfully?.Invoke();
            }
            else if (_auth.CanRedeemCurrentSession)
            {
                ShowExpiredRenewal(notice ?? _auth.LastAuthNotice);
            }
            else
            {
                ShowLogin(notice ?? _auth.LastAuthNotice);
            }
        }

        /// <summary>
        /// Rebuilds the current view so every control is recreated under the new theme, with the
        /// same shutdown guard and BeginInvoke re-queue as the auth handler. The notice text is
        /// carried over, but typed input is lost; only the login and forgot-password views get
        /// their email back, from _targetEmail.
        /// </summary>
        private void OnThemeChanged()
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished || !Dispatcher.Thread.IsAlive)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    Dispatcher.BeginInvoke(new Action(OnThemeChanged));
                }
                catch
                {
                    // 忽略关闭过渡期的跨线程调度失败
                }
                return;
            }

            // In gate mode, once signed in, the host is signalled again instead of redrawing.
            if (_isGateMode && _auth.IsAuthenticated)
            {
                AuthenticatedSuccessfully?.Invoke();
                return;
            }

            if (_mode == "admin")
            {
                ShowAdminConsole();
            }
            else if (_mode == "overview")
            {
                ShowOverview();
            }
            else if (_mode == "expired_renewal")
            {
                ShowExpiredRenewal(_noticeBlock?.Text);
            }
            else if (_mode == "register")
            {
                ShowRegister(_noticeBlock?.Text);
            }
            else if (_mode == "verify_otp")
            {
                // ShowVerifyOtp always calls StartResendCountdown, so this rebuild restarts the
                // 60-second resend lock.
                ShowVerifyOtp(_targetEmail, _noticeBlock?.Text);
            }
            else if (_mode == "forgot_password")
            {
                // ShowForgotPassword takes no notice argument, so any message showing there is
                // dropped on a theme change.
                ShowForgotPassword();
            }
            else if (_mode == "reset_password")
            {
                ShowResetPasswordForm(_targetEmail, _noticeBlock?.Text);
            }
            else
            {
                ShowLogin(_noticeBlock?.Text);
            }
        }

        /// <summary>
        /// Runs on every Loaded, including reattachment after Unloaded. It re-subscribes and
        /// resumes the countdown, then chooses a view. Authenticated: gate mode signals the host,
        /// otherwise it defers to SyncWithAuthState. A redeemable session shows renewal. Outside
        /// gate mode, a stored but unvalidated session starts a background restore and leaves the
        /// current view. Every other case goes to SyncWithAuthState.
        /// </summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            EnsureSubscribed();
            // OnUnloaded stops the timer without resetting the count, so a panel reloaded
            // mid-countdown resumes from the seconds left.
            if (_countdownSeconds > 0) _countdownTimer?.Start();
            if (_auth.IsAuthenticated)
            {
                if (_isGateMode)
                {
                    AuthenticatedSuccessfully?.Invoke();
                    return;
                }
                SyncWithAuthState();
                return;
            }

            if (_auth.CanRedeemCurrentSession)
            {
                ShowExpiredRenewal(_initialNotice ?? _auth.LastAuthNotice);
                return;
            }

            if (!_isGateMode && _auth.HasStoredSession && !_auth.SessionValidated)
            {
                // Fire-and-forget: the task is discarded, and the method catches its own
                // exceptions.
                _ = TryRestoreSessionAsync();
                return;
            }

            SyncWithAuthState();
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Passwords are wiped before detaching so they do not stay in the controls while the
            // panel is off screen.
            ClearSensitiveInputs();
            _countdownTimer?.Stop();
            UnsubscribeEvents();
        }

        /// <summary>
        /// Tries to resume a saved session without a password. Success with an authenticated
        /// service signals the host and, outside gate mode, shows the overview. An expired or
        /// suspended membership shows login with the server message. Any other result, or an
        /// exception, leaves the current view unchanged.
        /// </summary>
        private async Task TryRestoreSessionAsync()
        {
            // Nothing to restore when already signed in, and without configuration there is no
            // server to ask.
            if (_auth.IsAuthenticated || !_auth.Config.IsConfigured) return;
            try
            {
                var res = await _auth.RestoreSessionAsync();
                // The result is applied through the dispatcher, so view changes run on the UI
                // thread whichever thread the await resumed on.
                Dispatcher.Invoke(() =>
                {
                    if (res.IsSuccess && _auth.IsAuthenticated)
                    {
                        AuthenticatedSuccessfully?.Invoke();
                        if (!_isGateMode) ShowOverview();
                    }
                    else if (res.Status == AuthStatus.MembershipExpired || res.Status == AuthStatus.MembershipSuspended)
                    {
                        ShowLogin(res.Message);
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Makes no assumption about the calling thread and re-queues itself through BeginInvoke.
        /// Signed in: gate mode does nothing, and an admin view for the same user id is kept;
        /// otherwise the overview is rebuilt, even if it is already showing. Signed out: the
        /// event's CanRedeemRenewal or the service's own flag selects renewal, else login, using
        /// the event's notice before LastAuthNotice.
        /// </summary>
        private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs e)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished || !Dispatcher.Thread.IsAlive)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                try
                {
                    Dispatcher.BeginInvoke(() => OnAuthStateChanged(sender, e));
                }
                catch
                {
                    // 忽略关闭过渡期的跨线程调度失败
                }
                return;
            }
            if (e.IsAuthenticated)
            {
                if (_isGateMode)
                {
                    return; // 门型挂载，拦截 UI 跳转，由外层处理门通过事件
                }
                if ((_mode == "admin") &&
                    string.Equals(_renderedUserId, e.User?.Id, StringComparison.Ordinal))
                {
                    return; // 已是管理员视图且账号一致，勿重绘
                }
                ShowOverview();
            }
            else
            {
                if (e.CanRedeemRenewal || _auth.CanRedeemCurrentSession)
                {
                    ShowExpiredRenewal(e.NoticeMessage ?? _auth.LastAuthNotice);
                }
                else
                {
                    ShowLogin(e.NoticeMessage ?? _auth.LastAuthNotice);
                }
            }
        }

        // 设置动态资源引用
        private static void Resource(FrameworkElement element, DependencyProperty property, string key)
        {
            // SetResourceReference is the code form of DynamicResource: the property follows later
            // changes to the Desktop.* resource, so a theme swap recolors the element without
            // rebuilding it.
            element.SetResourceReference(property, key);
        }

        // ==================== 画刷工具 ====================

        private static LinearGradientBrush MakeGrad(Color start, Color end)
        {
            // Both brush helpers freeze the brush; a frozen WPF brush cannot be modified
            // afterwards and can be shared across elements and threads. The gradient runs from the
            // top-left (0,0) to the bottom-right (1,1) of the painted area.
            var b = new LinearGradientBrush(start, end, new Point(0, 0), new Point(1, 1));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Used for every hard-coded color; these brushes do not change with the theme.
        /// </summary>
        private static SolidColorBrush MakeSolid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        /// <summary>
        /// 判断输入元素（含面板内的子元素）是否含有可见的非空文本，
        /// 用于在输入框无文本时显示 placeholder。
        /// </summary>
        internal static bool IsInputContent(UIElement el)
        {
            // A collapsed box is skipped, so in the login password grid only the visible one of
            // the PasswordBox and its reveal TextBox decides whether text exists.
            if (el is TextBox tb && tb.Visibility == Visibility.Visible)
            {
                return !string.IsNullOrEmpty(tb.Text);
            }
            if (el is PasswordBox pb && pb.Visibility == Visibility.Visible)
            {
                return !string.IsNullOrEmpty(pb.Password);
            }
            // Panels are searched depth-first and the first visible non-empty box returns true; a
            // panel with no such child, or an element of any other type, gives false.
            if (el is Panel panel)
            {
                foreach (UIElement child in panel.Children)
                {
                    if (IsInputContent(child))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>渐变底色的字形图标徽章。</summary>
        private static Border CreateGradientGlyphBadge(string glyph, Color start, Color end, double size = 30, double fontSize = 14)
        {
            // Corner radius is 30% of the size, rounded: size 30 gives 9, 28 gives 8.4 → 8, 32
            // gives 9.6 → 10, 38 gives 11.4 → 11.
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(Math.Round(size * 0.30)),
                Background = MakeGrad(start, end),
                BorderBrush = MakeSolid(Color.FromArgb(90, 255, 255, 255)),
                BorderThickness = new Thickness(0.8),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = fontSize,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return border;
        }

        // ==================== 纯白卡片容器 ====================
        private Border CreateGlassCard(UIElement content, double maxWidth = 440)
        {
            // Gate mode returns a flat white border aligned to the top, with no corner radius,
            // outline or gradient strip. The windowed card below adds all three. Both are passed
            // through AuthGateWindow.ApplyPureWhitePalette before content is attached.
            if (_isGateMode)
            {
                var gateCard = new Border
                {
                    MaxWidth = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 0, 16),
                    Padding = new Thickness(24, 6, 24, 20),
                    Background = Brushes.White
                };
                AuthGateWindow.ApplyPureWhitePalette(gateCard);
                gateCard.Child = content;
                return gateCard;
            }

            var card = new Border
            {
                MaxWidth = maxWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 24, 24, 28),
                CornerRadius = new CornerRadius(22),
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                // 极简纯白质感
                Background = Brushes.White,
                BorderBrush = MakeSolid(Color.FromRgb(209, 213, 219))
            };
            AuthGateWindow.ApplyPureWhitePalette(card);

            // The 3.5-pixel gradient strip and the padded content are stacked, so the strip sits
            // flush at the card's top edge, outside the 32/26 padding.
            var ribbonStack = new StackPanel();

            // 顶部蓝紫渐变细线装饰条
            var glowBar = new Border
            {
                Height = 3.5,
                Background = MakeGrad(Color.FromRgb(56, 189, 248), Color.FromRgb(167, 139, 250))
            };
            ribbonStack.Children.Add(glowBar);

            var stackContent = new Border
            {
                Padding = new Thickness(32, 26, 32, 28),
                Child = content
            };
            ribbonStack.Children.Add(stackContent);

            card.Child = ribbonStack;
            return card;
        }

        /// <summary>
        /// 创建品牌 LOGO 圆角方框：64px 圆角底板 + 蓝紫渐变背板上的三层 chevron 笔划
        /// （stroke-width 2.6/2/2.6）。
        /// </summary>
        private static Border CreateBrandLogoBadge()
        {
            // 外层透光浅蓝圆角底板
            var outerBorder = new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(20),
                Background = MakeSolid(Color.FromArgb(42, 56, 189, 248)),
                BorderBrush = MakeSolid(Color.FromArgb(110, 125, 211, 252)),
                BorderThickness = new Thickness(1.2),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 14),
                Padding = new Thickness(4)
            };

            // 内部蓝紫渐变 LOGO 背板
            var innerBorder = new Border
            {
                CornerRadius = new CornerRadius(15),
                Background = MakeGrad(Color.FromRgb(56, 189, 248), Color.FromRgb(79, 70, 229)),
                BorderBrush = MakeSolid(Color.FromArgb(120, 255, 255, 255)),
                BorderThickness = new Thickness(1)
            };

            // The chevrons use a 32x32 coordinate space. The 28x28 Viewbox below scales that
            // canvas uniformly to fit the inner plate.
            var logoCanvas = new Canvas { Width = 32, Height = 32 };

            // 上 chevron（朝上，描边粗 2.6）
            var chev1 = new Path
            {
                Data = Geometry.Parse("M 6,14 L 16,6 L 26,14"),
                Stroke = Brushes.White,
                StrokeThickness = 2.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            logoCanvas.Children.Add(chev1);

            // 中间半透明 chevron（朝上，描边 2）
            var chev2 = new Path
            {
                Data = Geometry.Parse("M 10,17 L 16,12 L 22,17"),
                Stroke = MakeSolid(Color.FromArgb(215, 255, 255, 255)),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            logoCanvas.Children.Add(chev2);

            // 下 chevron（朝下，描边 2.6）
            var chev3 = new Path
            {
                Data = Geometry.Parse("M 6,19 L 16,27 L 26,19"),
                Stroke = Brushes.White,
                StrokeThickness = 2.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            logoCanvas.Children.Add(chev3);

            innerBorder.Child = new Viewbox { Width = 28, Height = 28, Child = logoCanvas };
            outerBorder.Child = innerBorder;

            return outerBorder;
        }

        /// <summary>
        /// 已登录概览卡片头像：仅取昵称首字母（或邮箱首字母）做渐变圆角方块。
        /// </summary>
        private static Border CreateUserAvatarBadge(string? displayName, string? email, bool isAdminTier)
        {
            // The source is the trimmed displayName unless it is null or whitespace, then the
            // trimmed email, then "M". Examples: "  star " gives "S". An empty name with an email
            // starting "k" gives "K". A missing name and email give "M". An email of only spaces
            // trims to empty and also ends at "M".
            var source = !string.IsNullOrWhiteSpace(displayName) ? displayName!.Trim() : (email ?? "M").Trim();
            var firstChar = source.Length > 0 ? source.Substring(0, 1).ToUpperInvariant() : "M";

            // Admins get an amber-to-orange gradient; everyone else gets the blue-to-violet pair
            // used across the panel.
            var gradStart = isAdminTier ? Color.FromRgb(251, 191, 36) : Color.FromRgb(56, 189, 248);
            var gradEnd = isAdminTier ? Color.FromRgb(234, 88, 12) : Color.FromRgb(124, 58, 237);

            var border = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(17),
                Background = MakeGrad(gradStart, gradEnd),
                BorderBrush = MakeSolid(Color.FromArgb(140, 255, 255, 255)),
                BorderThickness = new Thickness(1.4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = firstChar,
                    FontSize = 23,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return border;
        }

        /// <summary>邮件字形图标徽章</summary>
        private static UIElement CreateMailIcon()
        {
            return CreateGradientGlyphBadge("\uE715", Color.FromRgb(56, 189, 248), Color.FromRgb(37, 99, 235), 28, 12.5);
        }

        /// <summary>安全锁字形图标徽章</summary>
        private static UIElement CreateLockIcon()
        {
            return CreateGradientGlyphBadge("\uE72E", Color.FromRgb(167, 139, 250), Color.FromRgb(124, 58, 237), 28, 12.5);
        }

        /// <summary>
        /// The flag only chooses between two glyph-and-gradient pairs. The nickname field passes
        /// false; the code and OTP fields pass true.
        /// </summary>
        private static UIElement CreateShieldCheckIcon(bool useAccent = true)
        {
            // 按用途切换字形与配色
            if (!useAccent)
                return CreateGradientGlyphBadge("\uE77B", Color.FromRgb(45, 212, 191), Color.FromRgb(2, 132, 199), 28, 12.5);
            else
                return CreateGradientGlyphBadge("\uE73E", Color.FromRgb(52, 211, 153), Color.FromRgb(5, 150, 105), 28, 12.5);
        }

        private static Path CreateEyeIcon(bool slashed)
        {
            // The slashed variant is the open-eye outline and pupil plus one diagonal stroke from
            // (2,16) to (16,2). The login eye button swaps between these same two strings by
            // assigning Geometry directly.
            string pathData = slashed
                ? "M 1,9 C 4,3 14,3 17,9 C 14,15 4,15 1,9 Z M 9,6.5 C 10.4,6.5 11.5,7.6 11.5,9 C 11.5,10.4 10.4,11.5 9,11.5 C 7.6,11.5 6.5,10.4 6.5,9 C 6.5,7.6 7.6,6.5 9,6.5 Z M 2,16 L 16,2"
                : "M 1,9 C 4,3 14,3 17,9 C 14,15 4,15 1,9 Z M 9,6.5 C 10.4,6.5 11.5,7.6 11.5,9 C 11.5,10.4 10.4,11.5 9,11.5 C 7.6,11.5 6.5,10.4 6.5,9 C 6.5,7.6 7.6,6.5 9,6.5 Z";

            var path = new Path
            {
                Data = Geometry.Parse(pathData),
                StrokeThickness = 1.3,
                Width = 16,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Stroke comes from Desktop.Muted, so the icon recolors with the theme.
            Resource(path, Shape.StrokeProperty, "Desktop.Muted");
            return path;
        }

        // 构建统一样式的输入栏：前缀图标 + 输入框 + 可选后缀，带占位提示与聚焦高亮。
        private static StackPanel BuildInputField(string label, UIElement prefixIcon, FrameworkElement inputElement, UIElement? suffix = null, bool highlightAccent = false, string placeholder = "")
        {
            // Returns a label above a 46-pixel bordered row. The row has a fixed 46-pixel icon
            // cell and a star-sized input cell taking the remaining width. When suffix is given,
            // an auto-sized third cell is added. highlightAccent thickens the border to 1.5 and
            // uses the accent-soft background with the action border.
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var lblBlock = new TextBlock { Text = label, FontSize = 12.5, FontWeight = FontWeights.Medium, Margin = new Thickness(1, 0, 0, 6) };
            Resource(lblBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            stack.Children.Add(lblBlock);

            var boxBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Height = 46,
                BorderThickness = new Thickness(highlightAccent ? 1.5 : 1)
            };
            Resource(boxBorder, Border.BackgroundProperty, highlightAccent ? "Desktop.AccentSoft" : "Desktop.Card");
            Resource(boxBorder, Border.BorderBrushProperty, highlightAccent ? "Desktop.Action" : "Desktop.Border");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (suffix != null) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBorder = new Border { Child = prefixIcon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(iconBorder, 0);
            grid.Children.Add(iconBorder);

            // Focus border accent highlight
            void ApplyFocusHighlight(UIElement el)
            {
                if (el is Control c)
                {
                    // Every Control reached turns the border to Desktop.Accent on keyboard focus.
                    // Losing focus returns it to Desktop.Border for normal fields and to
                    // Desktop.Accent for highlighted ones.
                    c.GotKeyboardFocus += (_, _) => Resource(boxBorder, Border.BorderBrushProperty, "Desktop.Accent");
                    c.LostKeyboardFocus += (_, _) => Resource(boxBorder, Border.BorderBrushProperty, highlightAccent ? "Desktop.Accent" : "Desktop.Border");
                }
                // Recurses into panels, so a composite input such as the password grid gets
                // handlers on both its boxes.
                if (el is Panel p) foreach (UIElement child in p.Children) ApplyFocusHighlight(child);
            }
            ApplyFocusHighlight(inputElement);

            // 输入栏内 placeholder 渲染块：默认展示，输入活动后自动隐藏。
            var inputOverlay = new Grid { VerticalAlignment = VerticalAlignment.Center };
            TextBlock? placeholderBlock = null;

            if (!string.IsNullOrEmpty(placeholder))
            {
                // IsHitTestVisible false lets clicks on the hint reach the input. The input is
                // added to the same grid cell after the hint, so it draws on top, and its
                // transparent background lets the hint show through.
                placeholderBlock = new TextBlock
                {
                    Text = placeholder,
                    FontSize = 13.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                    Margin = new Thickness(2, 0, 0, 0),
                    Opacity = 0.55
                };
                Resource(placeholderBlock, TextBlock.ForegroundProperty, "Desktop.Muted");

                void RefreshVisibility()
                {
                    placeholderBlock!.Visibility = IsInputContent(inputElement) ? Visibility.Collapsed : Visibility.Visible;
                }
                void RegisterContentMonitors(UIElement el)
                {
                    if (el is TextBox c1)
                    {
                        c1.TextChanged += (_, _) => RefreshVisibility();
                        // Visibility changes are watched too, because the eye toggle swaps boxes
                        // without changing any text, and the hint must follow the newly visible
                        // box.
                        c1.IsVisibleChanged += (_, _) => RefreshVisibility();
                    }
                    else if (el is PasswordBox c2)
                    {
                        c2.PasswordChanged += (_, _) => RefreshVisibility();
                        c2.IsVisibleChanged += (_, _) => RefreshVisibility();
                    }
                    if (el is Panel p3) foreach (UIElement child in p3.Children) RegisterContentMonitors(child);
                }
                RegisterContentMonitors(inputElement);
                // Sets the starting state; a box already prefilled from _targetEmail hides its
                // hint at once.
                RefreshVisibility();

                inputOverlay.Children.Add(placeholderBlock);
            }

            inputElement.HorizontalAlignment = HorizontalAlignment.Stretch;
            inputElement.VerticalAlignment = VerticalAlignment.Center;
            inputOverlay.Children.Add(inputElement);

            Grid.SetColumn(inputOverlay, 1);
            grid.Children.Add(inputOverlay);

            if (suffix != null)
            {
                var suffixBorder = new Border { Child = suffix, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(suffixBorder, 2);
                grid.Children.Add(suffixBorder);
            }

            boxBorder.Child = grid;
            stack.Children.Add(boxBorder);
            return stack;
        }

        // 统一的输入框基础状态
        private static void StyleInputBase(Control c)
        {
            // Removes the control's own chrome, because the Border from BuildInputField draws the
            // box. It also sets FontSize to 13.5, so a caller wanting a larger font must set it
            // after this call.
            c.Background = Brushes.Transparent;
            c.BorderThickness = new Thickness(0);
            c.FontSize = 13.5;
            c.Padding = new Thickness(0);
            c.HorizontalAlignment = HorizontalAlignment.Stretch;
            c.HorizontalContentAlignment = HorizontalAlignment.Left;
            c.VerticalContentAlignment = VerticalAlignment.Center;

            Resource(c, Control.ForegroundProperty, "Desktop.Text");
            if (c is TextBox tb)
            {
                tb.TextAlignment = TextAlignment.Left;
                Resource(tb, TextBox.CaretBrushProperty, "Desktop.Text");
            }
            else if (c is PasswordBox pb)
            {
                Resource(pb, PasswordBox.CaretBrushProperty, "Desktop.Text");
            }
        }

        // 提交按钮：
        // - 常规系列：蓝色渐变底 + 白字
        // - 纯白系列 (pureWhiteAuth=true)：白底黑字圆角按钮 + 深色描边
        private static Button BuildActionButton(string label, bool pureWhiteAuth = false)
        {
            var btn = new Button
            {
                Content = label,
                Height = 46,
                Cursor = Cursors.Hand,
                FontSize = 14.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 6, 0, 14),
                Background = pureWhiteAuth ? Brushes.White : MakeGrad(Color.FromRgb(56, 189, 248), Color.FromRgb(37, 99, 235)),
                Foreground = pureWhiteAuth ? Brushes.Black : Brushes.White,
                FocusVisualStyle = null
            };

            // Replaces the default chrome with a 12-radius Border named btnBorder. The button's
            // Background is template-bound and the outline brush is fixed, around a centered
            // ContentPresenter. FocusVisualStyle null removes the dashed keyboard-focus rectangle.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border), "btnBorder");
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, pureWhiteAuth
                ? MakeSolid(Color.FromRgb(17, 24, 39))
                : MakeSolid(Color.FromArgb(110, 255, 255, 255)));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(pureWhiteAuth ? 1.2 : 1));

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenter);

            template.VisualTree = borderFactory;

            // In the white style, hover and press recolor the named border to light and lighter
            // grey. In the gradient style they lower the whole button's opacity to 0.9 and 0.75.
            // The press trigger is added last, so it wins while both conditions hold.
            var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            if (pureWhiteAuth)
            {
                hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, MakeSolid(Color.FromRgb(243, 244, 246)), "btnBorder"));
            }
            else
            {
                hoverTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.9));
            }
            template.Triggers.Add(hoverTrigger);

            var pressTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            if (pureWhiteAuth)
            {
                pressTrigger.Setters.Add(new Setter(Border.BackgroundProperty, MakeSolid(Color.FromRgb(229, 231, 235)), "btnBorder"));
            }
            else
            {
                pressTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.75));
            }
            template.Triggers.Add(pressTrigger);

            btn.Template = template;
            return btn;
        }

        // 白色外框、黑色勾选标记的复选框
        private static CheckBox BuildThemedCheckBox(string label)
        {
            // IsChecked starts true, which makes "keep signed in" the default on every build of
            // the login view.
            var cb = new CheckBox { Content = label, IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, FontSize = 12.5 };
            Resource(cb, CheckBox.ForegroundProperty, "Desktop.Muted");

            // Draws a 16-pixel white box named CheckFrame and a tick path named CheckMark that
            // starts collapsed. The IsChecked trigger shows the tick and blackens the frame
            // border; unchecked falls back to the Desktop.Border resource.
            var template = new ControlTemplate(typeof(CheckBox));
            var rootPanel = new FrameworkElementFactory(typeof(StackPanel));
            rootPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var frame = new FrameworkElementFactory(typeof(Border), "CheckFrame");
            frame.SetValue(Border.WidthProperty, 16.0);
            frame.SetValue(Border.HeightProperty, 16.0);
            frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(4.0));
            frame.SetValue(Border.BorderThicknessProperty, new Thickness(1.2));
            // A resource reference set on the factory gives every templated frame a dynamic border
            // brush, which the checked trigger overrides while active.
            frame.SetResourceReference(Border.BorderBrushProperty, "Desktop.Border");
            frame.SetValue(Border.BackgroundProperty, Brushes.White);
            frame.SetValue(Border.MarginProperty, new Thickness(0, 0, 8, 0));
            frame.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);

            var check = new FrameworkElementFactory(typeof(Path), "CheckMark");
            check.SetValue(Path.DataProperty, Geometry.Parse("M 3,8 L 6.5,11.5 L 13,4.5"));
            check.SetValue(Shape.StrokeProperty, Brushes.Black);
            check.SetValue(Shape.StrokeThicknessProperty, 1.8);
            check.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            check.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            check.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
            check.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            frame.AppendChild(check);

            rootPanel.AppendChild(frame);

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            rootPanel.AppendChild(contentPresenter);

            template.VisualTree = rootPanel;

            var checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkTrigger.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.White, "CheckFrame"));
            checkTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Black, "CheckFrame"));
            checkTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "CheckMark"));
            template.Triggers.Add(checkTrigger);

            cb.Template = template;
            return cb;
        }

        /// <summary>
        /// Only the three password controls are emptied; email, code and OTP boxes keep their text.
        /// The reveal box is cleared as a TextBox because it holds the password in plain text while
        /// shown.
        /// </summary>
        private void ClearSensitiveInputs()
        {
            _passwordBox?.Clear();
            if (_passwordRevealBox != null) _passwordRevealBox.Text = string.Empty;
            _confirmPasswordBox?.Clear();
        }

        /// <summary>
        /// Busy disables the current submit button and, when a message is given, shows it as the
        /// label; busy with a null message keeps the label. Not busy re-enables it and restores the
        /// label for _mode. _mode must therefore still name the view that owns _submitBtn when this
        /// runs.
        /// </summary>
        private void SetBusy(bool busy, string? message = null)
        {
            _isBusy = busy;

            if (_submitBtn != null)
            {
                _submitBtn.IsEnabled = !busy;
                if (busy && message != null)
                {
                    _submitBtn.Content = message;
                }
                else if (!busy)
                {
                    // Labels match those passed to BuildActionButton in each Show* method. Any
                    // mode not listed, including login, maps to the login label.
                    _submitBtn.Content = _mode switch
                    {
                        "register" => "验证并激活会员",
                        "verify_otp" => "完成验证并进入",
                        "forgot_password" => "发送重置验证码",
                        "reset_password" => "确认重置密码",
                        "expired_renewal" => "立即兑换并解锁",
                        _ => "登 录"
                    };
                }
            }
        }

        /// <summary>
        /// Chooses the first view from the constructor, before Loaded. Authenticated gives the
        /// overview, or the success event in gate mode. Otherwise it gives renewal when the session
        /// is redeemable and login in every other case.
        /// </summary>
        private void Render()
        {
            if (_auth.IsAuthenticated)
            {
                if (_isGateMode) AuthenticatedSuccessfully?.Invoke();
                else ShowOverview();
            }
            else
            {
                if (_auth.CanRedeemCurrentSession)
                {
                    ShowExpiredRenewal(_initialNotice ?? _auth.LastAuthNotice);
                }
                else
                {
                    ShowLogin(_initialNotice ?? _auth.LastAuthNotice);
                }
            }
        }

        // ==================== 模式 1：登录 ====================
        private void ShowLogin(string? initialNotice = null)
        {
            // Clears the rendered user id because this view shows no account. Resetting the reveal
            // flag keeps the new password grid in sync, since it starts with the masked box
            // visible.
            ClearSensitiveInputs();
            _mode = "login";
            _renderedUserId = null;
            _isPasswordRevealed = false; // 隔绝跨状态终端用户暴露风险
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(CreateBrandLogoBadge());

            var titleTxt = new TextBlock { Text = "欢迎回来", FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var subTxt = new TextBlock { Text = "登录您的 SydaFen 账号", FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Resource(subTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(subTxt);

            // Shown only when the service is not configured; the sign-in form is still built
            // beneath it.
            if (!_auth.Config.IsConfigured) panel.Children.Add(BuildUnconfiguredCard());

            _emailBox = new TextBox();
            StyleInputBase(_emailBox);
            // _targetEmail carries the address from a verification or reset flow, so returning to
            // login prefills it.
            if (!string.IsNullOrEmpty(_targetEmail)) _emailBox.Text = _targetEmail;
            panel.Children.Add(BuildInputField("邮箱地址", CreateMailIcon(), _emailBox, null, false, "请输入您的邮箱地址"));

            // 隐藏型密码框
            _passwordBox = new PasswordBox();
            // PasswordBox 仅支持 Foreground 与 CaretBrush（不是 TextBox.CaretBrushProperty）。
            _passwordBox.Background = Brushes.Transparent;
            _passwordBox.BorderThickness = new Thickness(0);
            _passwordBox.FontSize = 13.5;
            _passwordBox.Padding = new Thickness(0);
            _passwordBox.VerticalContentAlignment = VerticalAlignment.Center;
            Resource(_passwordBox, Control.ForegroundProperty, "Desktop.Text");
            Resource(_passwordBox, PasswordBox.CaretBrushProperty, "Desktop.Text");

            _passwordRevealBox = new TextBox { Visibility = Visibility.Collapsed };
            StyleInputBase(_passwordRevealBox);
            // Both boxes share one grid cell and visibility decides which is seen and typed into.
            // BuildInputField attaches its focus and placeholder handlers to both through this
            // grid.
            var pwdGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            pwdGrid.Children.Add(_passwordBox);
            pwdGrid.Children.Add(_passwordRevealBox);

            var eyeBtn = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Padding = new Thickness(4), ToolTip = "显示/隐藏密码"
            };
            _eyeIconPath = CreateEyeIcon(false);
            eyeBtn.Content = _eyeIconPath;
            eyeBtn.Click += (_, _) =>
            {
                // Revealing copies the masked password into the TextBox; hiding copies it back, so
                // edits made in either mode survive the switch. Focus moves to the now-visible
                // box, with the caret placed at the end when revealing.
                _isPasswordRevealed = !_isPasswordRevealed;
                if (_isPasswordRevealed)
                {
                    _passwordRevealBox!.Text = _passwordBox.Password;
                    _passwordBox.Visibility = Visibility.Collapsed;
                    _passwordRevealBox.Visibility = Visibility.Visible;
                    _passwordRevealBox.Focus();
                    _passwordRevealBox.CaretIndex = _passwordRevealBox.Text.Length;
                    _eyeIconPath!.Data = Geometry.Parse("M 1,9 C 4,3 14,3 17,9 C 14,15 4,15 1,9 Z M 9,6.5 C 10.4,6.5 11.5,7.6 11.5,9 C 11.5,10.4 10.4,11.5 9,11.5 C 7.6,11.5 6.5,10.4 6.5,9 C 6.5,7.6 7.6,6.5 9,6.5 Z M 2,16 L 16,2");
                }
                else
                {
                    _passwordBox.Password = _passwordRevealBox!.Text;
                    _passwordRevealBox.Visibility = Visibility.Collapsed;
                    _passwordBox.Visibility = Visibility.Visible;
                    _passwordBox.Focus();
                    _eyeIconPath!.Data = Geometry.Parse("M 1,9 C 4,3 14,3 17,9 C 14,15 4,15 1,9 Z M 9,6.5 C 10.4,6.5 11.5,7.6 11.5,9 C 11.5,10.4 10.4,11.5 9,11.5 C 7.6,11.5 6.5,10.4 6.5,9 C 6.5,7.6 7.6,6.5 9,6.5 Z");
                }
            };

            panel.Children.Add(BuildInputField("账号密码", CreateLockIcon(), pwdGrid, eyeBtn, false, "请输入密码"));

            // 记住登录状态 & 忘记密码
            var optionsGrid = new Grid { Margin = new Thickness(0, 0, 0, 20) };
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The checkbox state is passed as the keep flag to SignInAsync.
            _keepSignedInBox = BuildThemedCheckBox("保持登录状态（7 天免密）");
            _keepSignedInBox.ToolTip = "7 天内免输密码；会员资格到期仍会自动校验并锁定";
            Grid.SetColumn(_keepSignedInBox, 0);
            optionsGrid.Children.Add(_keepSignedInBox);

            var forgotBtn = new Button { Content = "忘记密码？", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, Padding = new Thickness(4, 2, 4, 2) };
            Resource(forgotBtn, Control.ForegroundProperty, "Desktop.Action");
            forgotBtn.Click += (_, _) => ShowForgotPassword();
            Grid.SetColumn(forgotBtn, 1);
            optionsGrid.Children.Add(forgotBtn);
            panel.Children.Add(optionsGrid);

            _submitBtn = BuildActionButton("登 录", true);
            // IsDefault lets Enter in any field of this view activate the button; each view's
            // submit button repeats this.
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSubmitLoginAsync;
            panel.Children.Add(_submitBtn);

            // 会员码注册入口
            var linkPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 6)
            };
            var hintTxt = new TextBlock { Text = "还没有账号？ ", FontSize = 12.5 };
            Resource(hintTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            linkPanel.Children.Add(hintTxt);

            var registerBtn = new Button { Content = "使用会员码注册", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Padding = new Thickness(2, 0, 2, 0) };
            Resource(registerBtn, Control.ForegroundProperty, "Desktop.Action");
            registerBtn.Click += (_, _) => ShowRegister();
            linkPanel.Children.Add(registerBtn);

            panel.Children.Add(linkPanel);

            // 联系开发者
            var supportPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            var supportBtn = new Button
            {
                Content = "联系开发者：developer@contact.example",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                FontSize = 12,
                Padding = new Thickness(4, 2, 4, 2),
                ToolTip = "点击复制开发者邮箱"
            };
            Resource(supportBtn, Control.ForegroundProperty, "Desktop.Muted");
            // Clipboard.SetText can throw when another process holds the clipboard. The exception
            // is swallowed and the confirmation notice is shown either way.
            supportBtn.Click += (_, _) =>
            {
                try { System.Windows.Clipboard.SetText("developer@contact.example"); } catch { }
                SetNotice("已复制开发者邮箱：developer@contact.example", false);
            };
            supportPanel.Children.Add(supportBtn);
            panel.Children.Add(supportPanel);

            _noticeBlock = new TextBlock { Text = initialNotice ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            // The notice is red only when it has text and the service's last revocation reason is
            // anything other than None or UserSignedOut. A notice after an ordinary sign-out
            // therefore stays muted.
            var initialIsRevocationAlert = !string.IsNullOrEmpty(initialNotice)
                && _auth.LastRevocationReason is not (AuthRevocationReason.None
                or AuthRevocationReason.UserSignedOut);
            if (initialIsRevocationAlert)
                _noticeBlock.Foreground = MakeSolid(Color.FromRgb(220, 38, 38));
            else
                Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");

            panel.Children.Add(_noticeBlock);
            // The diagnostics and update card is added only outside gate mode.
            if (!_isGateMode)
            {
                panel.Children.Add(BuildSupportToolsCard());
            }
            _root.Children.Add(CreateGlassCard(panel));
        }

        /// <summary>
        /// Async void because it is an event handler. Success signals the host and, outside gate
        /// mode, shows the overview. An unconfirmed email opens code verification for that address,
        /// and an expired but redeemable membership opens renewal. Any other failure stays here
        /// with the server message or a default one.
        /// </summary>
        private async void OnSubmitLoginAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var email = _emailBox?.Text.Trim() ?? "";
            // When the password is revealed, the TextBox is read, because the PasswordBox is
            // updated only when the eye toggles back.
            var pass = _isPasswordRevealed ? _passwordRevealBox?.Text ?? "" : _passwordBox?.Password ?? "";
            bool keep = _keepSignedInBox?.IsChecked ?? true;

            // Checks here are minimal: the trimmed email must contain '@', and the password only
            // has to be non-empty. Registration and reset additionally require eight characters.
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                SetNotice("请输入有效的邮箱地址。", true);
                return;
            }

            if (string.IsNullOrEmpty(pass))
            {
                SetNotice("请输入密码。", true);
                return;
            }

            // SetBusy(false) runs right after the await, before any view switch, so the login
            // label is restored even when the view stays.
            SetBusy(true, "正在登录...");
            SetNotice("正在连接服务器验证凭据...");
            var res = await _auth.SignInAsync(email, pass, keep);
            SetBusy(false);

            if (res.IsSuccess)
            {
                AuthenticatedSuccessfully?.Invoke();
                if (!_isGateMode) ShowOverview();
            }
            else if (res.Status == AuthStatus.EmailNotConfirmed)
            {
                // Stored so the verify and resend calls target the address that failed sign-in.
                _targetEmail = email;
                ShowVerifyOtp(email, "邮箱尚未验证，请输入发送至您邮箱的 6 位数字验证码。");
            }
            else if (res.Status == AuthStatus.MembershipExpired && _auth.CanRedeemCurrentSession)
            {
                ShowExpiredRenewal(res.Message);
            }
            else
            {
                SetNotice(res.Message ?? "邮箱或密码错误，请重试。", true);
            }
        }

        // ==================== 模式 2：会员到期续期拦截兑换码 ====================
        private void ShowExpiredRenewal(string? initialNotice = null)
        {
            // Also clears _renderedUserId. The view shows the session's email and, when the
            // membership provides it, the local expiry time.
            ClearSensitiveInputs();
            _mode = "expired_renewal";
            _renderedUserId = null;
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };

            var statusBadge = new Border
            {
                CornerRadius = new CornerRadius(13), Height = 28, Padding = new Thickness(14, 2, 14, 2),
                BorderThickness = new Thickness(1), Background = Brushes.White, BorderBrush = MakeSolid(Color.FromRgb(209, 213, 219)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 14)
            };
            var alarmStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            alarmStack.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = MakeSolid(Color.FromRgb(251, 191, 36)), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            var alarmTxt = new TextBlock { Text = "会员资格已到期", FontSize = 11.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Resource(alarmTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            alarmStack.Children.Add(alarmTxt);
            statusBadge.Child = alarmStack;
            panel.Children.Add(statusBadge);

            var titleTxt = new TextBlock { Text = "会员已到期", FontSize = 23, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var identityEmail = _auth.CurrentSession?.User?.Email ?? "当前账号";
            // Expiry is formatted as year-month-day hour:minute. A missing membership or time
            // drops the second line of the identity text.
            var expiryText = _auth.CurrentMembership?.GetLocalExpiryTime()?.ToString("yyyy-MM-dd HH:mm");
            var idTxt = new TextBlock
            {
                Text = string.IsNullOrEmpty(expiryText)
                    ? $"账号：{identityEmail}"
                    : $"账号：{identityEmail}\n到期时间：{expiryText}",
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 16)
            };
            Resource(idTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(idTxt);

            var hintBox = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 16), Background = Brushes.White, BorderBrush = MakeSolid(Color.FromRgb(209, 213, 219))
            };
            hintBox.Child = new TextBlock { Text = "桌面功能已暂时锁定。请输入新的会员续期码立即恢复使用，或退出切换其他账号。", FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            Resource((TextBlock)hintBox.Child, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(hintBox);

            _renewalCodeBox = new TextBox();
            StyleInputBase(_renewalCodeBox);
            _renewalCodeBox.FontFamily = new FontFamily("Consolas, Segoe UI, Courier New");
            _renewalCodeBox.FontWeight = FontWeights.SemiBold;
            _renewalCodeBox.TextChanged += (_, _) =>
            {
                // Uppercases while typing. ToUpperInvariant keeps the length for ordinary code
                // characters, so restoring the saved caret index keeps the cursor in place. The
                // reassignment raises TextChanged again, but the text is then already uppercase
                // and the handler does nothing.
                int pos = _renewalCodeBox.CaretIndex;
                var upper = _renewalCodeBox.Text.ToUpperInvariant();
                if (upper != _renewalCodeBox.Text)
                {
                    _renewalCodeBox.Text = upper;
                    _renewalCodeBox.CaretIndex = pos;
                }
            };
            panel.Children.Add(BuildInputField("会员码 / 续期码", CreateShieldCheckIcon(true), _renewalCodeBox, null, true, "MD-XXXX-XXXX-XXXX"));

            _submitBtn = BuildActionButton("立即兑换并解锁", true);
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSubmitExpiredRenewalAsync;
            panel.Children.Add(_submitBtn);

            var signOutBtn = new Button { Content = "退出并切换其他账号", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 2, 0, 6) };
            Resource(signOutBtn, Control.ForegroundProperty, "Desktop.Action");
            // Signs out passing false, where the overview logout passes true. It then returns to
            // login with a fixed message; while it waits, the submit button is disabled and shows
            // the sign-out label.
            signOutBtn.Click += async (_, _) =>
            {
                if (_isBusy) return;
                SetBusy(true, "正在退出...");
                await _auth.SignOutAsync(false);
                SetBusy(false);
                ShowLogin("已退出当前账号，请重新登录。");
            };
            panel.Children.Add(signOutBtn);

            _noticeBlock = new TextBlock { Text = initialNotice ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            // Every non-empty incoming notice in this view is shown in red; an empty one uses the
            // muted resource.
            if (!string.IsNullOrEmpty(initialNotice)) _noticeBlock.Foreground = MakeSolid(Color.FromRgb(220, 38, 38));
            else Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(_noticeBlock);
            _root.Children.Add(CreateGlassCard(panel));
        }

        /// <summary>
        /// Redeems the trimmed code as typed. Success while authenticated unlocks the app. Success
        /// while the service still reports signed out keeps this view and asks for a new sign-in.
        /// Failure shows the server message or a default.
        /// </summary>
        private async void OnSubmitExpiredRenewalAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var code = _renewalCodeBox?.Text.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(code))
            {
                SetNotice("请输入会员续期码。", true);
                return;
            }

            SetBusy(true, "正在兑换并解锁...");
            SetNotice("正在核验续期码...");
            var redeem = await _auth.RedeemCodeAsync(code);
            SetBusy(false);

            if (redeem.Ok && _auth.IsAuthenticated)
            {
                AuthenticatedSuccessfully?.Invoke();
                if (!_isGateMode) ShowOverview();
            }
            else if (redeem.Ok)
            {
                SetNotice("兑换成功！请重新登录验证最新会员状态。");
            }
            else
            {
                SetNotice(redeem.Message ?? "兑换失败，请核对续期码是否正确。", true);
            }
        }

        // ==================== 模式 3：注册 ====================
        private void ShowRegister(string? initialNotice = null)
        {
            ClearSensitiveInputs();
            _mode = "register";
            _isPasswordRevealed = false;
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };

            var titleTxt = new TextBlock { Text = "创建您的账号", FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var subTxt = new TextBlock { Text = "输入会员码，立即解锁全功能体验", FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Resource(subTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(subTxt);

            if (!_auth.Config.IsConfigured) panel.Children.Add(BuildUnconfiguredCard());

            // 邮箱
            _emailBox = new TextBox();
            StyleInputBase(_emailBox);
            panel.Children.Add(BuildInputField("工作或个人邮箱", CreateMailIcon(), _emailBox, null, false, "请输入您的常用邮箱"));

            // 密码
            _passwordBox = new PasswordBox();
            _passwordBox.Background = Brushes.Transparent;
            _passwordBox.BorderThickness = new Thickness(0);
            _passwordBox.FontSize = 13.5;
            _passwordBox.Padding = new Thickness(0);
            _passwordBox.VerticalContentAlignment = VerticalAlignment.Center;
            Resource(_passwordBox, Control.ForegroundProperty, "Desktop.Text");
            Resource(_passwordBox, PasswordBox.CaretBrushProperty, "Desktop.Text");

            // 密码强度四段横条
            _passwordStrengthPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Four segments, each lighting in its own color once its rule holds; every rule also
            // requires at least eight characters.
            var barSegments = new Border[4];
            for (int i = 0; i < 4; i++)
            {
                barSegments[i] = new Border { Width = 12, Height = 5, CornerRadius = new CornerRadius(2.5), Margin = new Thickness(2, 0, 2, 0) };
                Resource(barSegments[i], Border.BackgroundProperty, "Desktop.Border");
                _passwordStrengthPanel.Children.Add(barSegments[i]);
            }

            _passwordBox.PasswordChanged += (_, _) =>
            {
                var val = _passwordBox.Password;
                // Segment 0 needs length ≥ 8, segment 1 adds a digit, segment 2 adds a letter, and
                // segment 3 adds length ≥ 12 or any character that is neither letter nor digit.
                // Examples: "abcdefgh1" lights 0–2; "abcdefg1!" lights all four through "!";
                // "abc1" lights none.
                bool len8 = val.Length >= 8;
                bool hasNum = val.Any(char.IsDigit);
                bool hasLet = val.Any(char.IsLetter);
                bool len12 = val.Length >= 12 || val.Any(c => !char.IsLetterOrDigit(c));

                // New frozen brushes are created on every keystroke. Unlit segments get a fixed
                // light grey from then on, no longer the Desktop.Border resource they started
                // with.
                var defaultSeg = MakeSolid(Color.FromRgb(229, 231, 235));
                barSegments[0].Background = len8 ? MakeSolid(Color.FromRgb(248, 113, 113)) : defaultSeg;
                barSegments[1].Background = (len8 && hasNum) ? MakeSolid(Color.FromRgb(251, 191, 36)) : defaultSeg;
                barSegments[2].Background = (len8 && hasLet) ? MakeSolid(Color.FromRgb(56, 189, 248)) : defaultSeg;
                barSegments[3].Background = (len8 && len12) ? MakeSolid(Color.FromRgb(52, 211, 153)) : defaultSeg;
            };

            // The strength bar is passed as the suffix, so it sits in the auto-sized third column
            // to the right of the password box.
            panel.Children.Add(BuildInputField("设置密码（8 位以上）", CreateLockIcon(), _passwordBox, _passwordStrengthPanel, false, "8位以上，包含字母与数字"));

            // 会员码
            _inviteCodeBox = new TextBox();
            StyleInputBase(_inviteCodeBox);
            _inviteCodeBox.FontFamily = new FontFamily("Consolas, Segoe UI, Courier New");
            _inviteCodeBox.FontWeight = FontWeights.SemiBold;

            // 动态大写转换（保持光标位置不抖动）
            _inviteCodeBox.TextChanged += (_, _) =>
            {
                int pos = _inviteCodeBox.CaretIndex;
                var upper = _inviteCodeBox.Text.ToUpperInvariant();
                if (upper != _inviteCodeBox.Text)
                {
                    _inviteCodeBox.Text = upper;
                    _inviteCodeBox.CaretIndex = pos;
                }
            };

            panel.Children.Add(BuildInputField("会员码", CreateShieldCheckIcon(true), _inviteCodeBox, null, true, "MD-XXXX-XXXX-XXXX"));

            var notice = new TextBlock { Text = "提交注册后将向您的邮箱发送 6 位数字验证码", FontSize = 11.5, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
            Resource(notice, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(notice);

            _submitBtn = BuildActionButton("验证并激活会员", true);
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSubmitRegisterAsync;
            panel.Children.Add(_submitBtn);

            var linkPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 6)
            };
            var hintTxt = new TextBlock { Text = "已有账号？ ", FontSize = 12.5 };
            Resource(hintTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            linkPanel.Children.Add(hintTxt);

            var loginBackBtn = new Button { Content = "直接登录", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Padding = new Thickness(2, 0, 2, 0) };
            Resource(loginBackBtn, Control.ForegroundProperty, "Desktop.Action");
            loginBackBtn.Click += (_, _) => ShowLogin();
            linkPanel.Children.Add(loginBackBtn);

            panel.Children.Add(linkPanel);

            _noticeBlock = new TextBlock { Text = initialNotice ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(_noticeBlock);
            _root.Children.Add(CreateGlassCard(panel));
        }

        /// <summary>
        /// Checks run in order: email, code format, then password length, so only the first problem
        /// is reported. The normalized code, not the typed text, is sent to SignUpAsync.
        /// </summary>
        private async void OnSubmitRegisterAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var email = _emailBox?.Text.Trim() ?? "";
            var code = _inviteCodeBox?.Text.Trim() ?? "";
            var pass = _passwordBox?.Password ?? "";

            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                SetNotice("请输入有效的邮箱地址。", true);
                return;
            }

            // A null or empty result from Normalize is treated as a malformed code, and the
            // message states the expected format.
            var normalizedCode = InviteCodeHelper.Normalize(code);
            if (string.IsNullOrEmpty(normalizedCode))
            {
                SetNotice("会员码格式不正确，必须为 12 位有效字符（如 MD-XXXX-XXXX-XXXX）。", true);
                return;
            }

            // Eight characters minimum, the same threshold the strength bar's first segment uses.
            if (string.IsNullOrEmpty(pass) || pass.Length < 8)
            {
                SetNotice("密码长度至少需要 8 个字符。", true);
                return;
            }

            SetBusy(true, "正在注册会员账号...");
            SetNotice("正在校验会员码并激活会员...");
            var res = await _auth.SignUpAsync(email, pass, normalizedCode);
            SetBusy(false);

            if (res.IsSuccess)
            {
                AuthenticatedSuccessfully?.Invoke();
                if (!_isGateMode) ShowOverview();
            }
            else if (res.Status == AuthStatus.PendingEmailVerification)
            {
                // PendingEmailVerification leads to the code view. The address is kept in
                // _targetEmail for the verify and resend calls.
                _targetEmail = email;
                ShowVerifyOtp(email, res.Message);
            }
            else
            {
                SetNotice(res.Message ?? "注册失败，请检查会员码或邮箱。", true);
            }
        }

        // ==================== 模式 4：验证码 ====================
        private void ShowVerifyOtp(string email, string? initialNotice = null)
        {
            // Sets _targetEmail from the argument, so verify and resend use the address this view
            // displays in masked form.
            _mode = "verify_otp";
            _targetEmail = email;
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };

            var titleTxt = new TextBlock { Text = "验证您的邮箱", FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var sub = new TextBlock { Text = $"6 位验证码已发送至 {InviteCodeHelper.MaskEmail(email)}", FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Resource(sub, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(sub);

            // StyleInputBase overwrites the initializer's FontSize with 13.5, hence the
            // reassignment to 22 right after it. MaxLength 10 caps what can be typed, while
            // submission needs at least 6 characters.
            _otpBox = new TextBox { MaxLength = 10, FontSize = 22, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas, Courier New, Segoe UI") };
            StyleInputBase(_otpBox);
            _otpBox.FontSize = 22;
            panel.Children.Add(BuildInputField("验证码", CreateShieldCheckIcon(true), _otpBox, null, true, "000000"));

            _submitBtn = BuildActionButton("完成验证并进入", true);
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSubmitVerifyOtpAsync;
            panel.Children.Add(_submitBtn);

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _resendBtn = new Button { Content = "重新发送验证码", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5 };
            Resource(_resendBtn, Control.ForegroundProperty, "Desktop.Action");
            _resendBtn.Click += OnResendOtpAsync;
            Grid.SetColumn(_resendBtn, 0);
            grid.Children.Add(_resendBtn);

            var cancelBtn = new Button { Content = "返回登录", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5 };
            Resource(cancelBtn, Control.ForegroundProperty, "Desktop.Muted");
            cancelBtn.Click += (_, _) => ShowLogin();
            Grid.SetColumn(cancelBtn, 1);
            grid.Children.Add(cancelBtn);

            panel.Children.Add(grid);

            _noticeBlock = new TextBlock { Text = initialNotice ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(_noticeBlock);

            _root.Children.Add(CreateGlassCard(panel));
            // Every build of this view starts a fresh 60-second lock on the resend button.
            StartResendCountdown(60);
        }

        private async void OnSubmitVerifyOtpAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var code = _otpBox?.Text.Trim() ?? "";
            // Codes shorter than 6 characters are rejected locally; 6 to 10 characters are passed
            // on for the service to judge.
            if (string.IsNullOrEmpty(code) || code.Length < 6)
            {
                SetNotice("请输入完整的 6 位验证码。", true);
                return;
            }

            SetBusy(true, "正在校验验证码...");
            SetNotice("正在验证邮箱并激活会员资格...");
            // Uses _targetEmail because this view has no email box.
            var res = await _auth.VerifySignupCodeAsync(_targetEmail, code);
            SetBusy(false);

            if (res.IsSuccess)
            {
                AuthenticatedSuccessfully?.Invoke();
                if (!_isGateMode) ShowOverview();
            }
            else
            {
                SetNotice(res.Message ?? "验证失败，验证码可能不正确或已过期。", true);
            }
        }

        private async void OnResendOtpAsync(object sender, RoutedEventArgs e)
        {
            // Ignored during the countdown as well as while a submit is running.
            if (_isBusy || _countdownSeconds > 0) return;
            SetNotice("正在重新发送验证码...");
            var res = await _auth.ResendSignupCodeAsync(_targetEmail);
            if (res.IsSuccess)
            {
                SetNotice("新的验证码已发送至您的邮箱。");
                // Only a successful resend restarts the lock; after a failure the button stays
                // enabled for an immediate retry.
                StartResendCountdown(60);
            }
            else
            {
                SetNotice(res.Message ?? "发送失败，请稍后重试。", true);
            }
        }

        /// <summary>
        /// Stops any earlier timer before replacing it, so only one ticks. SetCurrentValue changes
        /// the button's effective value without replacing its value source. Example with 60: the
        /// label shows 60 at once and the first tick shows 59. The 59th tick shows 1, and the 60th
        /// reaches 0, stops the timer and re-enables the button.
        /// </summary>
        private void StartResendCountdown(int seconds)
        {
            _countdownSeconds = seconds;
            _resendBtn?.SetCurrentValue(IsEnabledProperty, false);
            _resendBtn?.SetCurrentValue(ContentProperty, $"重新发送 ({_countdownSeconds}秒)");

            _countdownTimer?.Stop();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (_, _) =>
            {
                // The tick handler reads _countdownTimer through the field. A new timer is
                // assigned only after the old one is stopped, so the field always refers to the
                // timer that is ticking.
                _countdownSeconds--;
                if (_countdownSeconds <= 0)
                {
                    _countdownTimer.Stop();
                    _resendBtn?.SetCurrentValue(IsEnabledProperty, true);
                    _resendBtn?.SetCurrentValue(ContentProperty, "重新发送验证码");
                }
                else
                {
                    _resendBtn?.SetCurrentValue(ContentProperty, $"重新发送 ({_countdownSeconds}秒)");
                }
            };
            _countdownTimer.Start();
        }

        // ==================== 模式 5：忘记密码与重置 ====================
        private void ShowForgotPassword()
        {
            // Prefills from _targetEmail, so an address already used in a verification or reset
            // flow reappears. The notice starts empty on every build.
            ClearSensitiveInputs();
            _mode = "forgot_password";
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(CreateBrandLogoBadge());

            var titleTxt = new TextBlock { Text = "找回密码", FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var subTxt = new TextBlock { Text = "输入您的注册邮箱以接收 6 位重置验证码", FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Resource(subTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(subTxt);

            _emailBox = new TextBox();
            StyleInputBase(_emailBox);
            if (!string.IsNullOrEmpty(_targetEmail)) _emailBox.Text = _targetEmail;
            panel.Children.Add(BuildInputField("邮箱地址", CreateMailIcon(), _emailBox, null, false, "请输入注册邮箱"));

            _submitBtn = BuildActionButton("发送重置验证码", true);
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSendPasswordResetCodeAsync;
            panel.Children.Add(_submitBtn);

            var backBtn = new Button { Content = "取消并返回登录", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 10) };
            Resource(backBtn, Control.ForegroundProperty, "Desktop.Muted");
            backBtn.Click += (_, _) => ShowLogin();
            panel.Children.Add(backBtn);

            _noticeBlock = new TextBlock { Text = "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(_noticeBlock);

            _root.Children.Add(CreateGlassCard(panel));
        }

        /// <summary>
        /// On success the address is stored and the reset form opens with the service's message as
        /// its notice; on failure the view stays.
        /// </summary>
        private async void OnSendPasswordResetCodeAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var email = _emailBox?.Text.Trim() ?? "";
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                SetNotice("请输入有效的邮箱地址。", true);
                return;
            }

            SetBusy(true, "正在发送验证码...");
            SetNotice("正在向您的邮箱发送重置验证码...");
            var res = await _auth.RequestPasswordResetAsync(email);
            SetBusy(false);

            if (res.IsSuccess)
            {
                _targetEmail = email;
                ShowResetPasswordForm(email, res.Message);
            }
            else
            {
                SetNotice(res.Message ?? "发送失败，请稍后重试。", true);
            }
        }

        /// <summary>
        /// The OTP box font is set to 18 after StyleInputBase for the same reason as in the verify
        /// view. Both password boxes take the shared input style.
        /// </summary>
        private void ShowResetPasswordForm(string email, string? initialNotice = null)
        {
            ClearSensitiveInputs();
            _mode = "reset_password";
            _targetEmail = email;
            _root.Children.Clear();

            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(CreateBrandLogoBadge());

            var titleTxt = new TextBlock { Text = "设置新密码", FontSize = 24, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            Resource(titleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panel.Children.Add(titleTxt);

            var subTxt = new TextBlock { Text = $"请输入发送至 {InviteCodeHelper.MaskEmail(email)} 的 6 位验证码", FontSize = 13, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 22) };
            Resource(subTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(subTxt);

            _otpBox = new TextBox { MaxLength = 10, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Consolas, Courier New, Segoe UI") };
            StyleInputBase(_otpBox);
            _otpBox.FontSize = 18;
            panel.Children.Add(BuildInputField("重置验证码", CreateShieldCheckIcon(true), _otpBox, null, true, "000000"));

            _passwordBox = new PasswordBox();
            StyleInputBase(_passwordBox);
            panel.Children.Add(BuildInputField("新密码（8 位以上）", CreateLockIcon(), _passwordBox, null, false, "请输入新密码"));

            _confirmPasswordBox = new PasswordBox();
            StyleInputBase(_confirmPasswordBox);
            panel.Children.Add(BuildInputField("确认新密码", CreateLockIcon(), _confirmPasswordBox, null, false, "请再次输入新密码"));

            _submitBtn = BuildActionButton("确认重置密码", true);
            _submitBtn.IsDefault = true;
            _submitBtn.Click += OnSubmitConfirmResetPasswordAsync;
            panel.Children.Add(_submitBtn);

            var backBtn = new Button { Content = "取消并返回登录", Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 10) };
            Resource(backBtn, Control.ForegroundProperty, "Desktop.Muted");
            backBtn.Click += (_, _) => ShowLogin();
            panel.Children.Add(backBtn);

            _noticeBlock = new TextBlock { Text = initialNotice ?? "", FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
            Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            panel.Children.Add(_noticeBlock);

            _root.Children.Add(CreateGlassCard(panel));
        }

        /// <summary>
        /// Checks in order: a code of at least 6 characters, a new password of at least 8, then
        /// exact equality with the confirmation. Success returns to login with a fixed message. The
        /// email used is _targetEmail from the request step.
        /// </summary>
        private async void OnSubmitConfirmResetPasswordAsync(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            var code = _otpBox?.Text.Trim() ?? "";
            var pass = _passwordBox?.Password ?? "";
            var confirm = _confirmPasswordBox?.Password ?? "";

            if (string.IsNullOrEmpty(code) || code.Length < 6)
            {
                SetNotice("请输入 6 位重置验证码。", true);
                return;
            }

            if (string.IsNullOrEmpty(pass) || pass.Length < 8)
            {
                SetNotice("新密码长度至少需要 8 个字符。", true);
                return;
            }

            if (pass != confirm)
            {
                SetNotice("两次输入的密码不一致。", true);
                return;
            }

            SetBusy(true, "正在重置密码...");
            SetNotice("正在提交新密码...");
            var res = await _auth.ConfirmPasswordResetAsync(_targetEmail, code, pass);
            SetBusy(false);

            if (res.IsSuccess)
            {
                ShowLogin("密码重置成功，请使用新密码登录。");
            }
            else
            {
                SetNotice(res.Message ?? "重置失败，验证码可能已过期。", true);
            }
        }

        // ==================== 模式 6：已认证概览 ====================

        /// <summary>
        /// 创建一个胶囊轮廓按钮。accent 有值时按该色生成浅底、描边与文字色，
        /// 为空时使用通用卡片/边框/文字资源。
        /// </summary>
        private static Button CreatePillOutlineButton(string label, Color? accent = null)
        {
            var btn = new Button
            {
                Content = label,
                Padding = new Thickness(12, 5, 12, 5),
                MinHeight = 30,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1)
            };
            // Accent example: for (248,113,113), the fill is that color at alpha 34 of 255 (about
            // 13%), the border at alpha 115 (about 45%), and the text fully opaque.
            if (accent is { } ac)
            {
                btn.Background = MakeSolid(Color.FromArgb(34, ac.R, ac.G, ac.B));
                btn.BorderBrush = MakeSolid(Color.FromArgb(115, ac.R, ac.G, ac.B));
                btn.Foreground = MakeSolid(ac);
            }
            else
            {
                Resource(btn, Control.BackgroundProperty, "Desktop.Card");
                Resource(btn, Control.BorderBrushProperty, "Desktop.Border");
                Resource(btn, Control.ForegroundProperty, "Desktop.Text");
            }

            // The template binds Background, BorderBrush, BorderThickness and Padding from the
            // button. Changes made after creation, such as the revoke button's smaller Padding,
            // therefore still apply.
            var tmpl = new ControlTemplate(typeof(Button));
            var b = new FrameworkElementFactory(typeof(Border), "bd");
            b.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
            b.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            b.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            b.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            b.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            b.AppendChild(cp);
            tmpl.VisualTree = b;

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
            tmpl.Triggers.Add(hover);

            btn.Template = tmpl;
            return btn;
        }

        /// <summary>
        /// Outside gate mode, rebuilds the signed-in view from the service's current membership,
        /// session user and profile. The user id is saved so later same-user checks can skip
        /// rebuilds. The header holds the avatar, name, tier pill, email and logout. Below it are
        /// an admin entry revealed asynchronously and two equal columns: membership, redeem and
        /// profile on the left, devices and support on the right.
        /// </summary>
        private void ShowOverview()
        {
            if (_isGateMode)
            {
                AuthenticatedSuccessfully?.Invoke();
                return;
            }

            _mode = "overview";
            _root.Children.Clear();

            var status = _auth.CurrentMembership;
            var user = _auth.CurrentSession?.User;
            _renderedUserId = user?.Id; // 快照真实绘制账号，供无状态实例差异化刷新

            var overviewPanel = new StackPanel
            {
                MaxWidth = 860,
                Margin = new Thickness(26, 22, 26, 28),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // The display name below falls back only on null, so an empty nickname stays empty.
            // CreateUserAvatarBadge then takes the letter from the email instead.
            var profile = _auth.CurrentProfile;
            // Tier is compared case-insensitively, so "Admin" counts as well. A null membership is
            // treated as neither admin nor active.
            bool isAdminTier = string.Equals(status?.Tier, "admin", StringComparison.OrdinalIgnoreCase);
            bool hasActiveExpiry = status?.IsActive ?? false;
            // 昵称优先，其次账号显示昵称，最后显示通用昵称
            var displayPrimaryName = profile?.Nickname ?? user?.DisplayNickname ?? "FenriNor 会员";

            var topOuter = new Border
            {
                CornerRadius = new CornerRadius(20),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 20, 24, 20),
                Margin = new Thickness(0, 0, 0, 16),
                Background = MakeGrad(Color.FromArgb(42, 56, 189, 248), Color.FromArgb(32, 139, 92, 246)),
                BorderBrush = MakeSolid(Color.FromArgb(95, 255, 255, 255))
            };

            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Col1：昵称首字母渐变方块
            var avatarBadge = CreateUserAvatarBadge(displayPrimaryName, user?.Email, isAdminTier);
            avatarBadge.Margin = new Thickness(0, 0, 18, 0);
            Grid.SetColumn(avatarBadge, 0);
            topGrid.Children.Add(avatarBadge);

            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameWrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var userNameTxt = new TextBlock { Text = displayPrimaryName, FontSize = 21, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            Resource(userNameTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            nameWrap.Children.Add(userNameTxt);

            // 头衔药丸标签
            var headPill = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Background = isAdminTier ? MakeGrad(Color.FromRgb(251, 191, 36), Color.FromRgb(234, 88, 12))
                                         : (hasActiveExpiry ? MakeGrad(Color.FromRgb(56, 189, 248), Color.FromRgb(37, 99, 235)) : MakeSolid(Color.FromArgb(90, 239, 68, 68)))
            };
            // Three states, checked in order: admin first, then active membership, else expired on
            // a translucent red fill.
            headPill.Child = new TextBlock { Text = isAdminTier ? "👑 创始人 / 超级管理员" : (hasActiveExpiry ? "★ 会员生效中" : "已过期"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
            nameWrap.Children.Add(headPill);

            infoStack.Children.Add(nameWrap);

            var idDotRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // An offline grace session gets an amber dot and an explanatory suffix after the
            // email; otherwise the dot is green.
            idDotRow.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = MakeSolid(_auth.IsOfflineGraceSession ? Color.FromRgb(251, 191, 36) : Color.FromRgb(52, 211, 153)), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
            var subEmail = _auth.IsOfflineGraceSession
                ? (user?.Email ?? "本地会话") + " · 离线宽限模式（联网后自动复核）"
                : (user?.Email ?? "本地会话");
            var emailTxt = new TextBlock { Text = subEmail, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            Resource(emailTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            idDotRow.Children.Add(emailTxt);
            infoStack.Children.Add(idDotRow);
            Grid.SetColumn(infoStack, 1);
            topGrid.Children.Add(infoStack);

            // Col3：退出账户胶囊按钮
            var logoutBtn = CreatePillOutlineButton("退出账户", Color.FromRgb(248, 113, 113));
            logoutBtn.ToolTip = "退出当前账户并返回登录界面";
            logoutBtn.VerticalAlignment = VerticalAlignment.Center;
            // Guards with _isBusy and disables the button while signing out. The finally block
            // restores the button even if SignOutAsync throws. The panel switches to login itself
            // only when App.CurrentApp is null; otherwise this handler leaves the view as it is.
            logoutBtn.Click += async (_, _) =>
            {
                if (_isBusy) return;
                _isBusy = true; logoutBtn.IsEnabled = false; logoutBtn.Content = "正在退出...";
                try
                {
                    await _auth.SignOutAsync(true);
                    // 无应用实例时由本面板自行返回登录界面。
                    if (App.CurrentApp == null)
                    {
                        ShowLogin("已退出账户，请重新登录。");
                    }
                }
                finally
                {
                    _isBusy = false; logoutBtn.IsEnabled = true; logoutBtn.Content = "退出账户";
                }
            };
            Grid.SetColumn(logoutBtn, 2);
            topGrid.Children.Add(logoutBtn);

            topOuter.Child = topGrid;
            overviewPanel.Children.Add(topOuter);

            // 管理员专属入口（默认隐藏，确认管理员身份后显示）
            var adminPanelEntry = new Border
            {
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 16),
                Background = MakeGrad(Color.FromArgb(38, 251, 191, 36), Color.FromArgb(30, 124, 58, 237)),
                BorderBrush = MakeSolid(Color.FromArgb(130, 251, 191, 36)),
                Visibility = Visibility.Collapsed
            };

            var panelGrid = new Grid();
            panelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var panelIcon = CreateGradientGlyphBadge("\uE734", Color.FromRgb(251, 191, 36), Color.FromRgb(234, 88, 12), 38, 16);
            panelIcon.Margin = new Thickness(0, 0, 14, 0);
            Grid.SetColumn(panelIcon, 0);
            panelGrid.Children.Add(panelIcon);

            var panelTextStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            var panelTitleTxt = new TextBlock { Text = "管理员专属 · 会员控制台", FontSize = 14, FontWeight = FontWeights.Bold };
            Resource(panelTitleTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            panelTextStack.Children.Add(panelTitleTxt);

            var panelSubTxt = new TextBlock { Text = "批量生成会员码、一键复制、修改天数与会员直赠", FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            Resource(panelSubTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            panelTextStack.Children.Add(panelSubTxt);
            Grid.SetColumn(panelTextStack, 1);
            panelGrid.Children.Add(panelTextStack);

            var panelBtn = CreatePillOutlineButton("进入管理中心 →", Color.FromRgb(251, 191, 36));
            panelBtn.Click += (_, _) => ShowAdminConsole();
            Grid.SetColumn(panelBtn, 2);
            panelGrid.Children.Add(panelBtn);
            adminPanelEntry.Child = panelGrid;

            overviewPanel.Children.Add(adminPanelEntry);
            // The admin check runs on the thread pool, and a true result makes the entry visible
            // through Dispatcher.Invoke; false leaves it hidden. The result applies to the entry
            // built in this call, not to any later rebuild.
            _ = Task.Run(async () =>
            {
                if (await _auth.CheckIsAdminAsync())
                {
                    Dispatcher.Invoke(() => adminPanelEntry.Visibility = Visibility.Visible);
                }
            });

            // ==================== 双栏结构加载 ====================
            var dualGrid = new Grid();
            // Two equal star columns separated by a fixed 16-pixel gap.
            dualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            dualGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var leftCol = new StackPanel();
            var rightCol = new StackPanel();

            // 会员权益卡片
            var infoCard = new Border
            {
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14)
            };
            Resource(infoCard, Border.BackgroundProperty, "Desktop.Card");
            Resource(infoCard, Border.BorderBrushProperty, "Desktop.Border");

            var cardStack = new StackPanel();
            var cardHead = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            var cardTitleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var cardBadge = CreateGradientGlyphBadge("\uE8D7", Color.FromRgb(56, 189, 248), Color.FromRgb(124, 58, 237), 32, 14);
            cardBadge.Margin = new Thickness(0, 0, 10, 0);
            cardTitleStack.Children.Add(cardBadge);

            var cardTexts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var cardTxt1 = new TextBlock { Text = "会员权益", FontSize = 14, FontWeight = FontWeights.SemiBold };
            Resource(cardTxt1, TextBlock.ForegroundProperty, "Desktop.Text");
            var cardTxt2 = new TextBlock { Text = isAdminTier ? "管理员尊享全权限账户" : "解锁全套桌面组件、主题与工具", FontSize = 11 };
            Resource(cardTxt2, TextBlock.ForegroundProperty, "Desktop.Muted");
            cardTexts.Children.Add(cardTxt1);
            cardTexts.Children.Add(cardTxt2);

            cardTitleStack.Children.Add(cardTexts);
            cardHead.Children.Add(cardTitleStack);

            cardStack.Children.Add(cardHead);

            // 进度或者到期信息
            if (isAdminTier)
            {
                // Admins get a fixed "permanent" line and a full gradient bar instead of a
                // remaining-time bar.
                var adminYearsTxt = new TextBlock { Text = "♾️ 体验权限：永久有效", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = MakeSolid(Color.FromRgb(251, 191, 36)), Margin = new Thickness(0, 2, 0, 6) };
                cardStack.Children.Add(adminYearsTxt);
                var adminProgBg = new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = MakeGrad(Color.FromRgb(251, 191, 36), Color.FromRgb(234, 88, 12)) };
                cardStack.Children.Add(adminProgBg);
            }
            else if (hasActiveExpiry && status != null)
            {
                // Remaining feeds both the formatted text from MembershipTimeHelper and, in days,
                // the bar's fill.
                var remainingSpan = status.Remaining;
                var remDays = MembershipTimeHelper.FormatRemainingDuration(remainingSpan);
                var timeTxt = new TextBlock
                {
                    Text = $"剩余体验时间：{remDays}",
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 2, 0, 8)
                };
                Resource(timeTxt, TextBlock.ForegroundProperty, "Desktop.Text");
                cardStack.Children.Add(timeTxt);
                var progGrid = new Grid { Height = 6 };
                // The faint track and the ProgressBar share one grid cell, so the bar draws over
                // the track.
                progGrid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = MakeSolid(Color.FromArgb(40, 255, 255, 255)) });

                // 以 15 天为满格显示剩余时长，最少显示 8%
                double fillRatio = Math.Clamp(remainingSpan.TotalDays / 15.0, 0.08, 1.0);

                // Examples of the fill ratio: 3 days gives 0.2, a value of 20. 30 days is clamped
                // to 1, a full bar. 12 hours gives about 0.033, raised to 0.08.
                var progFill = new ProgressBar
                {
                    Maximum = 100,
                    Value = fillRatio * 100,
                    Height = 6,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = MakeGrad(Color.FromRgb(56, 189, 248), Color.FromRgb(52, 211, 153))
                };

                progGrid.Children.Add(progFill);
                cardStack.Children.Add(progGrid);
            }
            else
            {
                var noLimitTxt = new TextBlock { Text = "会员资格已过期，请在下方兑换会员码续期", FontSize = 12.5, Foreground = MakeSolid(Color.FromRgb(248, 113, 113)), TextWrapping = TextWrapping.Wrap };
                cardStack.Children.Add(noLimitTxt);
            }

            infoCard.Child = cardStack;
            leftCol.Children.Add(infoCard);

            // 续期兑换码卡片
            if (!isAdminTier)
            {
                // Admins get no redeem card.
                leftCol.Children.Add(BuildRedeemCodeCard());
            }

            // 个人资料设置
            var profileCard = new Border
            {
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14)
            };
            Resource(profileCard, Border.BackgroundProperty, "Desktop.Card");
            Resource(profileCard, Border.BorderBrushProperty, "Desktop.Border");

            var profileStack = new StackPanel();
            var profileHead = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            var profileBadge = CreateGradientGlyphBadge("\uE77B", Color.FromRgb(45, 212, 191), Color.FromRgb(13, 148, 136), 30, 13);
            profileBadge.Margin = new Thickness(0, 0, 10, 0);
            profileHead.Children.Add(profileBadge);
            var profileTxt = new TextBlock { Text = "个人资料设置", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Resource(profileTxt, TextBlock.ForegroundProperty, "Desktop.Text");
            profileHead.Children.Add(profileTxt);
            profileStack.Children.Add(profileHead);

            // 显示昵称输入框（优先显示云端昵称；空则回落账号显示昵称）
            _nicknameBox = new TextBox { Text = profile?.Nickname ?? user?.DisplayNickname ?? "" };
            StyleInputBase(_nicknameBox);
            // The nickname box starts from the profile nickname, then the account's display
            // nickname, then empty.
            profileStack.Children.Add(BuildInputField("显示昵称", CreateShieldCheckIcon(false), _nicknameBox, null, false, "请输入您的昵称"));

            // 保存昵称按钮
            _saveNicknameBtn = BuildActionButton("保存昵称", false);
            // The gradient style (pureWhiteAuth false), with height and margin reduced after
            // creation to fit the card.
            _saveNicknameBtn.Height = 40;
            _saveNicknameBtn.Margin = new Thickness(0, 0, 0, 8);
            _saveNicknameBtn.Click += OnSaveNicknameAsync;
            profileStack.Children.Add(_saveNicknameBtn);

            // 状态通知
            _profileNotice = new TextBlock { Text = "", FontSize = 12, TextAlignment = TextAlignment.Center };
            Resource(_profileNotice, TextBlock.ForegroundProperty, "Desktop.Muted");
            profileStack.Children.Add(_profileNotice);

            profileCard.Child = profileStack;
            leftCol.Children.Add(profileCard);

            // 授权设备管理（最多 3 台）
            rightCol.Children.Add(BuildDeviceManagementCard());

            // 右边栏分支加载
            rightCol.Children.Add(BuildSupportToolsCard());

            Grid.SetColumn(leftCol, 0);
            Grid.SetColumn(rightCol, 2);
            dualGrid.Children.Add(leftCol);
            dualGrid.Children.Add(rightCol);

            overviewPanel.Children.Add(dualGrid);

            _root.Children.Add(overviewPanel);
        }

        /// <summary>当前设备授权管理：列出已绑定设备（上限 3 台），可解绑非本机设备。</summary>
        private Border BuildDeviceManagementCard()
        {
            var deviceCard = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            Resource(deviceCard, Border.BackgroundProperty, "Desktop.Card");
            Resource(deviceCard, Border.BorderBrushProperty, "Desktop.Border");

            var stack = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var badge = CreateGradientGlyphBadge("\uE7F4", Color.FromRgb(56, 189, 248), Color.FromRgb(2, 132, 199), 32, 13.5);
            badge.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(badge, 0);
            head.Children.Add(badge);

            // Supplies this machine's id and name. The id is compared case-insensitively with each
            // listed device to mark the current one.
            var current = DeviceIdentityService.Current;
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            var title = new TextBlock { Text = "授权设备管理", FontSize = 14, FontWeight = FontWeights.SemiBold };
            Resource(title, TextBlock.ForegroundProperty, "Desktop.Text");
            var subTxt = new TextBlock
            {
                Text = "当前本机：" + current.DeviceName + "（最多 3 台）",
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Resource(subTxt, TextBlock.ForegroundProperty, "Desktop.Muted");
            titleStack.Children.Add(title);
            titleStack.Children.Add(subTxt);
            Grid.SetColumn(titleStack, 1);
            head.Children.Add(titleStack);

            var refreshBtn = CreatePillOutlineButton("查看设备", Color.FromRgb(56, 189, 248));
            Grid.SetColumn(refreshBtn, 2);
            head.Children.Add(refreshBtn);
            stack.Children.Add(head);

            // Hidden until the first click; every click clears and refills it.
            var listHost = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(listHost);

            // A local function, so it can use refreshBtn, listHost and current, and a revoke can
            // call it again. The button is disabled while a loading line fills the list; when the
            // awaited list arrives, it replaces that line.
            async Task RefreshListAsync()
            {
                refreshBtn.IsEnabled = false;
                listHost.Visibility = Visibility.Visible;
                listHost.Children.Clear();
                var loading = new TextBlock { Text = "正在读取绑定设备...", FontSize = 12 };
                Resource(loading, TextBlock.ForegroundProperty, "Desktop.Muted");
                listHost.Children.Add(loading);

                var devices = await _auth.ListMyDevicesAsync();
                refreshBtn.IsEnabled = true;
                listHost.Children.Clear();
                // An empty result shows one explanatory line and returns; the button was already
                // re-enabled above.
                if (devices.Count == 0)
                {
                    var empty = new TextBlock
                    {
                        Text = "当前云端暂未启用设备表或暂无记录（上限 3 台）。",
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    };
                    Resource(empty, TextBlock.ForegroundProperty, "Desktop.Muted");
                    listHost.Children.Add(empty);
                    return;
                }

                foreach (var d in devices)
                {
                    var isCurrent = string.Equals(
                        d.DeviceId, current.DeviceId, StringComparison.OrdinalIgnoreCase);
                    var row = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10, 8, 10, 8),
                        Margin = new Thickness(0, 6, 0, 0),
                        Background = MakeSolid(isCurrent
                            ? Color.FromArgb(30, 52, 211, 153)
                            : Color.FromArgb(18, 255, 255, 255)),
                        BorderBrush = MakeSolid(isCurrent
                            ? Color.FromArgb(95, 52, 211, 153)
                            : Color.FromArgb(36, 255, 255, 255)),
                        BorderThickness = new Thickness(1)
                    };
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var rowStack = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var dot = new Ellipse
                    {
                        Width = 7,
                        Height = 7,
                        Fill = MakeSolid(isCurrent
                            ? Color.FromRgb(52, 211, 153)
                            : Color.FromRgb(148, 163, 184)),
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    rowStack.Children.Add(dot);
                    // Last-seen time is converted to local time and shown as month-day
                    // hour:minute; a missing value shows a dash.
                    var lastSeen = d.LastSeenAt?.ToLocalTime().ToString("MM-dd HH:mm") ?? "—";
                    var name = new TextBlock
                    {
                        Text = (isCurrent ? "本机 · " : "") + d.DeviceName + " · 最近活跃 " + lastSeen,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Resource(name, TextBlock.ForegroundProperty, isCurrent ? "Desktop.Text" : "Desktop.Muted");
                    rowStack.Children.Add(name);
                    Grid.SetColumn(rowStack, 0);
                    grid.Children.Add(rowStack);

                    // This machine's own row gets no revoke button.
                    if (!isCurrent)
                    {
                        var revokeBtn = CreatePillOutlineButton("解绑", Color.FromRgb(248, 113, 113));
                        revokeBtn.MinHeight = 24;
                        revokeBtn.Padding = new Thickness(9, 2, 9, 2);
                        revokeBtn.FontSize = 11;
                        // The click handler captures this row's device id.
                        var targetDeviceId = d.DeviceId;
                        revokeBtn.Click += async (_, _) =>
                        {
                            // Disabled during the call. Success rebuilds the list, which discards
                            // this button; failure re-enables it for another try.
                            revokeBtn.IsEnabled = false;
                            var ok = await _auth.RevokeDeviceAsync(targetDeviceId);
                            if (ok)
                            {
                                await RefreshListAsync();
                            }
                            else
                            {
                                revokeBtn.IsEnabled = true;
                            }
                        };
                        Grid.SetColumn(revokeBtn, 1);
                        grid.Children.Add(revokeBtn);
                    }

                    row.Child = grid;
                    listHost.Children.Add(row);
                }
            }

            refreshBtn.Click += async (_, _) => await RefreshListAsync();
            deviceCard.Child = stack;
            return deviceCard;
        }

        // 拥有兑换权的用户支持通过兑换码自助顺延时间
        private Border BuildRedeemCodeCard()
        {
            // Self-contained card: the code box, button and notice are locals captured by the
            // click handler, not panel fields.
            var codeCard = new Border
            {
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14)
            };
            Resource(codeCard, Border.BackgroundProperty, "Desktop.Card");
            Resource(codeCard, Border.BorderBrushProperty, "Desktop.Border");

            var stackCode = new StackPanel();
            var headCode = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var iconBorderCode = CreateGradientGlyphBadge("\uE8C7", Color.FromRgb(251, 191, 36), Color.FromRgb(234, 88, 12), 30, 13);
            iconBorderCode.Margin = new Thickness(0, 0, 10, 0);
            headCode.Children.Add(iconBorderCode);
            var txt1Code = new TextBlock { Text = "兑换会员码 / 续期", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Resource(txt1Code, TextBlock.ForegroundProperty, "Desktop.Text");
            headCode.Children.Add(txt1Code);
            stackCode.Children.Add(headCode);

            var codeInputRow = new Grid();
            codeInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            codeInputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var codeBoxBorder = new Border
            {
                 CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Height = 38, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 0, 10, 0)
            };
            Resource(codeBoxBorder, Border.BackgroundProperty, "Desktop.Card");
            Resource(codeBoxBorder, Border.BorderBrushProperty, "Desktop.Border");

            var codeBox = new TextBox
            {
                FontSize = 13, FontFamily = new FontFamily("Consolas, Segoe UI"), FontWeight = FontWeights.SemiBold,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "输入购买的会员码（如 MD-XXXX-XXXX-XXXX）"
            };
            Resource(codeBox, Control.ForegroundProperty, "Desktop.Text");
            Resource(codeBox, TextBox.CaretBrushProperty, "Desktop.Text");
            codeBoxBorder.Child = codeBox;
            Grid.SetColumn(codeBoxBorder, 0);
            codeInputRow.Children.Add(codeBoxBorder);

            var redeemBtn = new Button
            {
                Content = "立即兑换", Height = 38, Padding = new Thickness(16, 0, 16, 0), Cursor = Cursors.Hand, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Background = MakeGrad(Color.FromRgb(245, 158, 11), Color.FromRgb(234, 88, 12))
            };
            // A minimal template: a rounded border with bound Background and Padding around
            // centered content, without hover or press triggers.
            var simpleTemplateCode = new ControlTemplate(typeof(Button));
            var borderFactoryCode = new FrameworkElementFactory(typeof(Border));
            borderFactoryCode.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            borderFactoryCode.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactoryCode.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var contentPresenterCode = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenterCode.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenterCode.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactoryCode.AppendChild(contentPresenterCode);
            simpleTemplateCode.VisualTree = borderFactoryCode;
            redeemBtn.Template = simpleTemplateCode;
            Grid.SetColumn(redeemBtn, 1);
            codeInputRow.Children.Add(redeemBtn);

            stackCode.Children.Add(codeInputRow);
            var codeNotice = new TextBlock { Text = "输入新购买的会员码可自动叠加顺延会员天数。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            Resource(codeNotice, TextBlock.ForegroundProperty, "Desktop.Muted");
            stackCode.Children.Add(codeNotice);

            redeemBtn.Click += async (_, _) =>
            {
                // The trimmed code is sent as typed, without the uppercase conversion or
                // normalization used elsewhere. The server message is shown when present,
                // otherwise a default for success or failure.
                var code = codeBox.Text.Trim();
                if (string.IsNullOrEmpty(code)) { codeNotice.Text = "请先输入会员码。"; return; }
                redeemBtn.IsEnabled = false; codeNotice.Text = "正在验证并兑换会员码...";
                var result = await _auth.RedeemCodeAsync(code);
                redeemBtn.IsEnabled = true;
                codeNotice.Text = result.Message ?? (result.Ok ? "兑换成功！" : "兑换失败，请检查会员码。");
                if (result.Ok)
                {
                    codeBox.Text = string.Empty;
                    // Success rebuilds the whole overview so the remaining-time card shows the new
                    // membership; this card is replaced by a fresh one in the process.
                    ShowOverview(); // 刷新
                }
            };

            codeCard.Child = stackCode;
            return codeCard;

        }

        /// <summary>
        /// 支持与版本更新卡片：显示当前版本，提供脱敏诊断包导出、
        /// 版本更新检查以及安装包下载校验与安装。
        /// </summary>
        private Border BuildSupportToolsCard()
        {
            // Exports diagnostics, checks for a new version and, once one is found, downloads,
            // verifies and launches its installer. Its state lives in locals shared by the three
            // click handlers.
            var card = new Border
            {
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            Resource(card, Border.BackgroundProperty, "Desktop.Card");
            Resource(card, Border.BorderBrushProperty, "Desktop.Border");

            var stack = new StackPanel();
            var head = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var badge = CreateGradientGlyphBadge("\uE90F", Color.FromRgb(167, 139, 250), Color.FromRgb(99, 102, 241), 32, 13.5);
            badge.Margin = new Thickness(0, 0, 10, 0);
            titleStack.Children.Add(badge);
            var title = new TextBlock { Text = "支持与版本更新", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Resource(title, TextBlock.ForegroundProperty, "Desktop.Text");
            titleStack.Children.Add(title);
            head.Children.Add(titleStack);

            // 当前版本胶囊徽章（右侧）
            var versionPill = new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(9, 2, 9, 2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Background = MakeSolid(Color.FromArgb(40, 167, 139, 250)),
                BorderBrush = MakeSolid(Color.FromArgb(95, 167, 139, 250)),
                BorderThickness = new Thickness(0.8)
            };
            versionPill.Child = new TextBlock
            {
                Text = "v" + AppUpdateService.CurrentVersion, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = MakeSolid(Color.FromRgb(196, 181, 253))
            };
            head.Children.Add(versionPill);
            stack.Children.Add(head);

            var toolRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var diagBtn = CreatePillOutlineButton("导出脱敏诊断包");
            diagBtn.Margin = new Thickness(0, 0, 8, 6);
            toolRow.Children.Add(diagBtn);
            var updateBtn = CreatePillOutlineButton("检查版本更新", Color.FromRgb(56, 189, 248));
            updateBtn.Margin = new Thickness(0, 0, 8, 6);
            toolRow.Children.Add(updateBtn);

            // "下载并安装更新"按钮并排跟随其后（检测到更新后显示）
            var installBtn = new Button
            {
                Content = "下载并安装更新", Height = 30, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Visibility = Visibility.Collapsed,
                Background = MakeGrad(Color.FromRgb(52, 211, 153), Color.FromRgb(5, 150, 105))
            };
            // The install button stays hidden until a check returns a manifest. Its own minimal
            // template rounds it to 15 without hover feedback.
            var simpleTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenter);
            simpleTemplate.VisualTree = borderFactory;
            installBtn.Template = simpleTemplate;
            toolRow.Children.Add(installBtn);
            stack.Children.Add(toolRow);

            var statusBlock = new TextBlock
            {
                Text = "诊断包会自动隐藏个人路径与邮箱，不含剪贴板或令牌信息。",
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            Resource(statusBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            stack.Children.Add(statusBlock);

            // Exports with the current App's settings, or null when Application.Current is not an
            // App. The result message is always shown. On success with a path, Explorer opens with
            // that zip selected, and a failure to start Explorer is ignored.
            diagBtn.Click += async (_, _) =>
            {
                diagBtn.IsEnabled = false;
                statusBlock.Text = "正在收集并导出脱敏诊断包到桌面...";
                var app = Application.Current as App;
                var exportResult = await DiagnosticsExportService.ExportAsync(null, app?.Settings, null);
                diagBtn.IsEnabled = true;
                statusBlock.Text = exportResult.Message;
                if (exportResult.Success && !string.IsNullOrEmpty(exportResult.OutputZipPath))
                {
                    try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{exportResult.OutputZipPath}\""); } catch { }
                }
            };

            // Shared through closure: the check handler stores a manifest and the install handler
            // reads it. A later check that finds nothing hides the button but leaves the stored
            // value in place.
            UpdateManifest? pendingManifest = null;
            updateBtn.Click += async (_, _) =>
            {
                updateBtn.IsEnabled = false;
                // Hidden at the start of every check so no install option shows while checking.
                // Each handler creates and disposes its own AppUpdateService through using.
                installBtn.Visibility = Visibility.Collapsed;
                statusBlock.Text = "正在检查新版本...";
                using var updater = new AppUpdateService();
                var result = await updater.CheckForUpdateAsync();
                updateBtn.IsEnabled = true;
                statusBlock.Text = result.Message;
                if (result.HasUpdate && result.Manifest is not null)
                {
                    pendingManifest = result.Manifest;
                    installBtn.Content = $"更新到 v{result.Manifest.Version}";
                    installBtn.Visibility = Visibility.Visible;
                }
            };

            installBtn.Click += async (_, _) =>
            {
                if (pendingManifest is null) return;
                installBtn.IsEnabled = false;
                updateBtn.IsEnabled = false;
                statusBlock.Text = "正在下载并校验安装包 SHA256...";
                using var updater = new AppUpdateService();
                // Each report is posted to the dispatcher and shown as p times 100, truncated by
                // the int cast: 0.375 displays 37%.
                var progress = new Progress<double>(p =>
                {
                    _ = Dispatcher.BeginInvoke(() =>
                        statusBlock.Text = $"正在下载安装包... {(int)(p * 100)}%");
                });
                var result = await updater.DownloadAndVerifyAsync(pendingManifest, progress);
                statusBlock.Text = result.Message;
                // On success the installer is launched and both buttons stay disabled. On failure
                // both are re-enabled for another attempt.
                if (result.Success && !string.IsNullOrEmpty(result.InstallerPath))
                {
                    AppUpdateService.LaunchInstaller(result.InstallerPath);
                }
                else
                {
                    installBtn.IsEnabled = true;
                    updateBtn.IsEnabled = true;
                }
            };

            card.Child = stack;
            return card;
        }
        // 昵称修改保存核心逻辑
        private async void OnSaveNicknameAsync(object sender, RoutedEventArgs e)
        {
            // Rejects an empty trimmed nickname. Otherwise it disables the save button during
            // UpdateNicknameAsync and reports the result in _profileNotice. The header name is not
            // redrawn here.
            var nick = _nicknameBox?.Text.Trim() ?? "";
            if (string.IsNullOrEmpty(nick))
            {
                if (_profileNotice != null) _profileNotice.Text = "昵称不能为空。";
                return;
            }

            if (_saveNicknameBtn != null) _saveNicknameBtn.IsEnabled = false;
            if (_profileNotice != null) _profileNotice.Text = "正在保存昵称至云端...";

            var res = await _auth.UpdateNicknameAsync(nick);
            if (_saveNicknameBtn != null) _saveNicknameBtn.IsEnabled = true;

            if (res.IsSuccess)
            {
                if (_profileNotice != null) _profileNotice.Text = "昵称保存成功！";
            }
            else
            {
                if (_profileNotice != null) _profileNotice.Text = res.Message ?? "保存昵称失败。";
            }
        }

        private static Border BuildUnconfiguredCard()
        {
            // The frame is always white with a grey outline; only the text colors follow the theme
            // resources.
            var border = new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 16), Background = Brushes.White, BorderBrush = MakeSolid(Color.FromRgb(209, 213, 219))
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = CreateGradientGlyphBadge("\uE945", Color.FromRgb(251, 191, 36), Color.FromRgb(234, 88, 12), 30, 13);
            icon.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            var sp = new StackPanel();
            var t1 = new TextBlock { Text = "云端账号服务未配置", FontSize = 12.5, FontWeight = FontWeights.SemiBold };
            Resource(t1, TextBlock.ForegroundProperty, "Desktop.Text");
            sp.Children.Add(t1);

            var t2 = new TextBlock { Text = "本地功能完全离线可用，无需登录。若需启用云端账号与会员资格鉴权，请配置 supabase.json。", FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            Resource(t2, TextBlock.ForegroundProperty, "Desktop.Muted");
            sp.Children.Add(t2);

            Grid.SetColumn(sp, 1);
            grid.Children.Add(sp);

            border.Child = grid;
            return border;
        }

        // ==================== 模式 7：内置会员分发管理后台 ====================
        private void ShowAdminConsole()
        {
            // Keeps the _renderedUserId set by the overview, so SyncWithAuthState and
            // OnAuthStateChanged leave the console up for the same user. The callback given to
            // AdminConsoleView rebuilds the overview.
            _mode = "admin";
            _root.Children.Clear();

            var adminView = new AdminConsoleView(_auth, () => ShowOverview());
            _root.Children.Add(adminView);
        }

        private void SetNotice(string msg, bool isError = false)
        {
            // Does nothing until a view has created a notice block. The error color is assigned
            // directly, which replaces the resource reference. The non-error branch therefore
            // reapplies Desktop.Muted so the text follows the theme again.
            if (_noticeBlock != null)
            {
                _noticeBlock.Text = msg;
                if (isError) _noticeBlock.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                else Resource(_noticeBlock, TextBlock.ForegroundProperty, "Desktop.Muted");
            }
        }
    }
}
