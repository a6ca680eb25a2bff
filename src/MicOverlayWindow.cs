/*
 * Shows a small borderless, always-on-top pill window with mute and deafen buttons and a status
 * line, and the owner drives it only through Apply. Apply clears the user's hide flag when the
 * show flag or the mute/deafen state changes. It then updates slash icons, tooltips, label text
 * and border look, and shows or hides the window. Showing also starts a two-second timer that
 * re-asserts topmost order through SetWindowPos. Button clicks only invoke the constructor's
 * callbacks, so the new state comes back through the next Apply call. Position is saved to
 * PrefsStore as an "x,y" string after each drag, and is restored or replaced by the bottom-right
 * work-area corner when off screen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace VoiceChat.Client;

/// Sağ alttaki küçük ses kontrol adacığı.
///
/// Ses kısayolları global olduğu için pencere odakta değilken de çalışıyor; bu adacık
/// mikrofon/ses durumunu her zaman görünür kılıyor.
///
/// Bu pencere öne çıkmıyor (ShowActivated=false + WS_EX_NOACTIVATE): odak nerede olursa olsun
/// alınmasın diye. Ayrıca her 2 sn'de bir en üste yeniden yerleştiriliyor.
public sealed class MicOverlayWindow : Window
{
    private const string PosKey = "hop_mic_overlay_pos";
    /// <summary>
    /// W and H size the visible pill, but the window itself is W+12 by H+12, that is 264 by 54,
    /// leaving a 6-unit margin for the drop shadow. EdgeMargin is the gap PlaceDefault keeps from
    /// the work area's right and bottom edges.
    /// </summary>
    private const double W = 252, H = 42, EdgeMargin = 18;

    private readonly PrefsStore _prefs;
    /// <summary>
    /// Owner-supplied actions; the window never changes mute or deafen state itself and reflects
    /// the outcome only when the owner calls Apply again.
    /// </summary>
    private readonly Action _toggleMute;
    private readonly Action _toggleDeafen;
    private readonly Action _disable;

    private readonly Border _pill;
    private readonly Button _micBtn;
    private readonly Button _deafBtn;
    private readonly Path _micSlash;
    private readonly Path _deafSlash;
    private readonly TextBlock _label;
    private readonly System.Windows.Threading.DispatcherTimer _topmostTimer;

    /// <summary>
    /// Tracks whether the window is currently shown, so Apply calls Show or Hide only on a
    /// transition rather than on every update.
    /// </summary>
    private bool _shown;
    /// Kullanıcı "Gizle"ye bastı. Bu durum, mikrofon ya da ses durumu değişince veya
    /// gösterme kapatılıp yeniden açılınca sıfırlanıyor.
    private bool _dismissed;
    /// <summary>
    /// Previous mute and deafen values, compared in Apply to detect the state change that clears
    /// _dismissed.
    /// </summary>
    private bool _lastMuted;
    private bool _lastDeafened;

    private static readonly Brush Bg = Frozen(Color.FromArgb(238, 23, 24, 28));
    private static readonly Brush BorderIdle = Frozen(Color.FromArgb(51, 255, 255, 255));
    private static readonly Brush Red = Frozen(Color.FromRgb(242, 63, 67));
    private static readonly Brush Green = Frozen(Color.FromRgb(59, 209, 111));
    private static readonly Brush GreenSoft = Frozen(Color.FromArgb(64, 59, 209, 111));
    private static readonly Brush RedSoft = Frozen(Color.FromArgb(56, 242, 63, 67));
    private static readonly Brush BtnBg = Frozen(Color.FromArgb(31, 255, 255, 255));
    private static readonly Brush TextMain = Frozen(Color.FromRgb(0xEC, 0xEC, 0xEF));

    /// <summary>
    /// Freezing makes each shared static brush read-only, which is why SetLook builds a fresh,
    /// unfrozen brush when it needs to animate opacity.
    /// </summary>
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    public MicOverlayWindow(PrefsStore prefs, Action toggleMute, Action toggleDeafen, Action disable)
    {
        _prefs = prefs;
        _toggleMute = toggleMute;
        _toggleDeafen = toggleDeafen;
        _disable = disable;

        Title = "Hop mikrofon";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;          // köşeleri yuvarlatılmış bir pencere şeffaflık gerektirir
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        UseLayoutRounding = true;

        // Susturuldu simgesi: mikrofonun/sesin üstüne çapraz çizgi. Çizgi normalde görünmez;
        // durum değişince yalnızca onu açıyoruz.
        _micSlash = Slash();
        _deafSlash = Slash();

        // Each slash Path sits over its button's glyph, so Apply can toggle the crossed-out look
        // by visibility alone without rebuilding the button.
        _micBtn = IconButton("\uE720", _micSlash, "Mikrofonu aç / kapat", () => _toggleMute());
        _deafBtn = IconButton("\uE7F6", _deafSlash, "Sesi aç / kapat", () => _toggleDeafen());

        _label = new TextBlock
        {
            Foreground = TextMain,
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 0, 4, 0),
        };

        // The hide button has no slash and is shrunk and faded after creation, overriding the
        // 30-unit size and BtnBg background that IconButton sets.
        var hide = IconButton("\uE711", null, "Gizle (mikrofonu açıp kapatınca ya da kanala tekrar girince yine çıkar)", () => Dismiss());
        hide.Width = hide.Height = 22;
        hide.FontSize = 9;
        hide.Background = Brushes.Transparent;
        hide.Opacity = 0.7;

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only the label column takes the leftover width, so long status text is trimmed with an
        // ellipsis instead of pushing the hide button out of the pill.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_micBtn, 0);
        _deafBtn.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(_deafBtn, 1);
        Grid.SetColumn(_label, 2);
        Grid.SetColumn(hide, 3);
        row.Children.Add(_micBtn);
        row.Children.Add(_deafBtn);
        row.Children.Add(_label);
        row.Children.Add(hide);

        _pill = new Border
        {
            Background = Bg,
            BorderBrush = BorderIdle,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(21),
            Padding = new Thickness(6, 0, 6, 0),
            Child = row,
            Cursor = Cursors.SizeAll,
            ToolTip = "Sürükleyerek taşı · sağ tık: seçenekler",
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.45 },
        };
        Width = W + 12;     // gölge payı — yoksa gölge kırpılıyor
        Height = H + 12;
        // The 6-unit margin on every side matches the extra 12 added to Width and Height above.
        _pill.Margin = new Thickness(6);
        Content = _pill;

        _pill.MouseLeftButtonDown += (_, e) =>
        {
            // Skips DragMove when the left button is no longer held by the time the handler runs.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove fare butonu basılıyken çağrılmalı; yoksa InvalidOperationException fırlatıyor
            try { DragMove(); } catch (InvalidOperationException) { }
            // DragMove returns only after the drag ends, so the final position is saved; a plain
            // click without movement saves the unchanged position too.
            SavePosition();
        };

        var menu = new ContextMenu();
        var reset = new MenuItem { Header = "Konumu sıfırla (sağ alt)" };
        reset.Click += (_, _) =>
        {
            // Clearing the stored key makes later RestorePosition calls fall back to the default
            // corner as well, not just this placement.
            _prefs.Set(PosKey, null);
            PlaceDefault();
        };
        var off = new MenuItem { Header = "Göstergeyi kapat" };
        // Turning the indicator off is left to the owner's callback; the window does not hide
        // itself here.
        off.Click += (_, _) => _disable();
        menu.Items.Add(reset);
        menu.Items.Add(off);
        _pill.ContextMenu = menu;

        // ShowActivated=false tıklamada etkinleşmeyi engellemiyor; WS_EX_NOACTIVATE ile pencere
        // tıklansa da odağı almıyor, WS_EX_TOOLWINDOW ile Alt+Tab listesinde görünmüyor.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The current extended style is read and OR-ed with the two flags so styles WPF
            // already set are kept; this runs in SourceInitialized because the handle does not
            // exist earlier.
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        // Daima üstte: başka bir pencere öne geçince sessizce arkada kalıyordu
        _topmostTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _topmostTimer.Tick += (_, _) => BringToTop();

        // Runs before the first Show, using the fixed Width and Height set above for the on-screen
        // check.
        RestorePosition();
    }

    /// Adacığın güncel mikrofon/ses durumunu alan tek yol.
    public void Apply(bool show, bool muted, bool deafened, bool talking, bool speaking, bool noMic, bool canSpeak)
    {
        // Gösterme kapanınca ya da mikrofon/ses durumu değişince "Gizle" sıfırlanır;
        // aynı durum üstüne yeniden gösterme gizlemeyi delmez.
        if (!show || muted != _lastMuted || deafened != _lastDeafened) _dismissed = false;
        // Stored after the reset check so the next Apply compares against this call's values.
        _lastMuted = muted;
        _lastDeafened = deafened;
        // Example: the user hides while muted; further Apply calls with the same muted and
        // deafened values keep it hidden, but unmuting clears _dismissed and it reappears.
        show = show && !_dismissed;

        _micSlash.Visibility = muted ? Visibility.Visible : Visibility.Collapsed;
        _deafSlash.Visibility = deafened ? Visibility.Visible : Visibility.Collapsed;

        // Muted is tested before speaking, so a muted button never gets the green background.
        _micBtn.Background = muted ? RedSoft : (speaking ? GreenSoft : BtnBg);
        _deafBtn.Background = deafened ? RedSoft : BtnBg;

        // noMic is tested before canSpeak, so the missing-microphone tooltip wins when both apply.
        _micBtn.ToolTip = noMic ? "Mikrofon bağlı değil · tekrar dene"
            : !canSpeak ? "Bu kanalda konuşma iznin yok"
            : (muted ? "Mikrofonu aç" : "Mikrofonu kapat");
        _deafBtn.ToolTip = deafened ? "Sesi aç" : "Sesi kapat";

        // The order sets priority: talking comes first and shows even when noMic or deafened is
        // also true, and deafened is checked before canSpeak and muted.
        _label.Text = talking ? "Susturuldun!"
            : noMic ? "Mikrofon bağlı değil"
            : deafened ? "Sesin kapalı"
            : !canSpeak ? "Konuşma iznin yok"
            : muted ? "Mikrofonun kapalı"
            : (speaking ? "Konuşuyorsun" : "Mikrofonun açık");

        // Look 2 (talking) blinks red, 1 (speaking) is green, 0 is idle; talking beats speaking.
        SetLook(talking ? 2 : (speaking ? 1 : 0));

        if (show && !_shown)
        {
            _shown = true;
            // The position is rechecked only on the hidden-to-shown transition, since the monitor
            // layout may have changed while the window was hidden.
            EnsureOnScreen();
            Show();
            // Raises the window at once instead of waiting for the first timer tick two seconds
            // later.
            BringToTop();
            _topmostTimer.Start();
        }
        else if (!show && _shown)
        {
            _shown = false;
            _topmostTimer.Stop();
            Hide();
        }
    }

    /// Gizlenince topmost saati de durur: pencere gizliyken her 2 sn'de uyanmak boşa.
    private void Dismiss()
    {
        _dismissed = true;
        // _shown is cleared with _dismissed set, so the next Apply that allows showing goes
        // through the show branch and starts the timer again.
        _shown = false;
        _topmostTimer.Stop();
        Hide();
    }

    /// <summary>
    /// -1 matches no look, so the first SetLook call always applies its style.
    /// </summary>
    private int _look = -1;

    private void SetLook(int look)
    {
        // Returning early on an unchanged look keeps the running blink animation from restarting
        // on every Apply.
        if (look == _look) return;
        _look = look;
        if (look == 2) // susturuldu — kırmızı çerçeve yanıp söner
        {
            // A new unfrozen brush is needed because the shared static brushes are frozen and
            // cannot be animated; switching to another look replaces this brush, which ends the
            // blink with it.
            var border = new SolidColorBrush(Color.FromRgb(242, 63, 67));
            _pill.BorderBrush = border;
            _pill.BorderThickness = new Thickness(1.5);
            // Opacity swings from 1.0 to 0.35 over 450 ms and back, so one full blink cycle lasts
            // 900 ms.
            var blink = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(450))
                { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            border.BeginAnimation(Brush.OpacityProperty, blink);
            _label.Foreground = Red;
        }
        else if (look == 1) // konuşuyor — yeşil çerçeve
        {
            _pill.BorderBrush = Green;
            _pill.BorderThickness = new Thickness(1.5);
            _label.Foreground = Green;
        }
        else // sessiz
        {
            _pill.BorderBrush = BorderIdle;
            _pill.BorderThickness = new Thickness(1);
            _label.Foreground = TextMain;
        }
    }

    #region Konum

    private void RestorePosition()
    {
        var raw = _prefs.Get(PosKey);
        var p = raw?.Split(',');
        // The stored value must split into exactly two invariant-culture numbers, e.g.
        // "1650.5,980"; a missing key, malformed text or a spot off the virtual screen falls back
        // to PlaceDefault.
        if (p is { Length: 2 }
            && double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            && double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
            && OnScreen(x, y))
        {
            Left = x;
            Top = y;
            return;
        }
        PlaceDefault();
    }

    /// Üzerinde durduğu ekran çıkarılmış olabilir (monitör değişti) — kalıcı konum
    /// o zaman pencereyi görünmez bir yere koyardı.
    private void EnsureOnScreen()
    {
        if (!OnScreen(Left, Top)) PlaceDefault();
    }

    /// <summary>
    /// The whole window must fit inside the bounding box of all monitors, with 8 units of slack on
    /// each side.
    /// </summary>
    private bool OnScreen(double x, double y)
        => x >= SystemParameters.VirtualScreenLeft - 8
            && y >= SystemParameters.VirtualScreenTop - 8
            && x + Width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth + 8
            && y + Height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight + 8;

    private void PlaceDefault()
    {
        // WorkArea is the primary monitor's area without the taskbar. Example: a work area ending
        // at 1920 by 1040 with the 264 by 54 window gives Left 1638 and Top 968.
        var wa = SystemParameters.WorkArea;
        Left = wa.Right - Width - EdgeMargin;
        Top = wa.Bottom - Height - EdgeMargin;
    }

    /// <summary>
    /// Written with at most one decimal and a comma separator in invariant culture, so
    /// RestorePosition parses it back the same way regardless of locale.
    /// </summary>
    private void SavePosition()
        => _prefs.Set(PosKey,
            Left.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ","
            + Top.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));

    #endregion

    /// <summary>
    /// -1 is the special insert-after value that puts the window in the topmost z-order band.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    private void BringToTop()
    {
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // The handle is zero until the native window exists, so the call is skipped then; the
        // flags keep size and position and avoid activation, changing only z-order.
        if (h != IntPtr.Zero) SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopping the timer on close keeps it from ticking against a closed window.
        _topmostTimer.Stop();
        base.OnClosed(e);
    }

    #region Düğme yapısı

    /// <summary>
    /// A corner-to-corner line in an 18 by 18 box; it ignores hit testing so clicks reach the
    /// button beneath, and starts collapsed until Apply shows it.
    /// </summary>
    private static Path Slash() => new()
    {
        Data = System.Windows.Media.Geometry.Parse("M 3,3 L 15,15"),
        Stroke = Red,
        StrokeThickness = 2,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Width = 18,
        Height = 18,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };

    /// Yuvarlak, simge fontlu, imlecin altında hafifçe soluklaşan düğme.
    private static Button IconButton(string glyph, Path? slash, string tip, Action onClick)
    {
        var glyphText = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = TextMain,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var stack = new Grid();
        stack.Children.Add(glyphText);
        // Glyph and optional slash share one Grid cell, so the slash is drawn over the glyph.
        if (slash != null) stack.Children.Add(slash);

        // Focusable false keeps button clicks from taking keyboard focus, in line with the
        // non-activating window.
        var btn = new Button
        {
            Width = 30,
            Height = 30,
            Content = stack,
            ToolTip = tip,
            Background = BtnBg,
            Cursor = Cursors.Hand,
            Focusable = false,
            Template = RoundTemplate(),
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private static ControlTemplate RoundTemplate()
    {
        // Replacing the template drops the default button chrome; the Border takes Background
        // through a template binding, so Apply's background changes recolor the circle.
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;

        var hover = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        // Hover dims the whole button to 82% opacity; the hide button's local 0.7 opacity takes
        // precedence over this template trigger setter.
        hover.Setters.Add(new Setter(OpacityProperty, 0.82));
        t.Triggers.Add(hover);
        return t;
    }

    #endregion

    #region Pencere stili (WS_EX_NOACTIVATE)

    /// <summary>
    /// Win32 values for the user32 calls below; GWL_EXSTYLE selects the extended-style word that
    /// the constructor's SourceInitialized handler modifies.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    #endregion
}
