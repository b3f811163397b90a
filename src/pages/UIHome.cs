/*
 * Runs the launcher home page. It picks and plays the background (remote image, GIF or looping
 * video, falling back to the embedded image) and maps the primary world's state onto the action
 * button, the status line and the old-version button. Refresh recomputes all of that. It runs on
 * construction, on Core.Pipeline.Changed, after each awaited pipeline call and on every auto-play
 * tick. Click handlers check the world and Core.Pipeline.OperationInProgress before starting an
 * install, update, play, repair or uninstall. The auto-play countdown lives in AutoPlayTimer, and
 * AutoPlayActive is true only while that timer is non-null.
 */
namespace Launcher.pages;

using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Launcher.assets;
using Launcher.classes;
using Launcher.elements;
using WpfAnimatedGif;

/// <summary>
/// Página inicial com o botão de ação principal do mundo selecionado.
/// </summary>
public partial class UIHome : UserControl
{
    /// <summary>
    /// Colours are ARGB hex strings. The brushes are static, so every instance shares them; the
    /// gradient ones are frozen in VerticalGradient so they can be shared.
    /// </summary>
    private static readonly Brush EmeraldBackground = VerticalGradient("#FF2E9E5B", "#FF1F7A44");
    private static readonly Brush EmeraldBorder = FromHex("#8866D08F");
    private static readonly Brush EmeraldFill = VerticalGradient("#FF35B267", "#FF27904F");
    private static readonly Brush AmberBackground = VerticalGradient("#FFC99A3C", "#FF9A7226");
    private static readonly Brush AmberBorder = FromHex("#88E8C97A");
    private static readonly Brush AmberFill = VerticalGradient("#FFD9A845", "#FFB08430");
    private static readonly Brush RedBackground = VerticalGradient("#FF7E2626", "#FF5E1B1B");
    private static readonly Brush RedBorder = FromHex("#88C25858");
    private static readonly Brush RedFill = VerticalGradient("#FFB03A3A", "#FF8E2929");
    private static readonly Brush TrackBackground = FromHex("#F0141A16");
    private static readonly Brush TrackBorder = FromHex("#663A4A40");
    private static readonly Brush GoldForeground = FromHex("#FFF2E891");
    private static readonly Brush StatusForeground = FromHex("#FF9FA3A7");

    /// <summary>
    /// Timer do auto-play: contagem regressiva de 3s que dispara a entrada quando termina.
    /// </summary>
    private DispatcherTimer AutoPlayTimer;

    /// <summary>
    /// Segundos restantes do countdown de auto-play.
    /// </summary>
    private int AutoPlaySecondsLeft;

    /// <summary>
    /// Texto do selo de confirmação exibido na linha de status após atualizar.
    /// </summary>
    private string UpdatedBadgeText;

    /// <summary>
    /// Pulso oscilante do botão de jogar com a versão antiga.
    /// </summary>
    private bool PlayOldPulsing;
    /// <summary>
    /// Set as the status-line colour only while the updated badge is shown.
    /// </summary>
    private static readonly Brush BadgeForeground = FromHex("#FF8AE85C");

    /// <summary>
    /// Constructs a new instance of <see cref="UIHome"/>.
    /// </summary>
    public UIHome()
    {
        // Must run first, because every later step touches named elements created by the markup.
        this.InitializeComponent();
        Core.HomeWindow = this;
        // Refresh takes no arguments, so Changed must be a parameterless delegate; from here on,
        // every pipeline change redraws the page.
        Core.Pipeline.Changed += this.Refresh;
        this.LauncherVersionText.Text = "Versão " + App.CurrentVersionText;
        this.LoadBackground();
        this.StartLogoShine();
        // Sets the button and status text for the current world before the page is first shown.
        this.Refresh();
    }

    /// <summary>
    /// Opacity goes from 0 to 1 in 0.5 s and back, a 1 s blink. The gradient's start moves from -1
    /// to 1 while its end moves from 0 to 2 over the same 2 s, so the gap stays 1 and the shine
    /// band slides across without stretching. If Fill isn't a LinearGradientBrush, or is frozen,
    /// the catch leaves the logo static.
    /// </summary>
    private void StartLogoShine()
    {
        try
        {
            DoubleAnimation alpha = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromSeconds(0.5)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            PointAnimation start = new PointAnimation { From = new Point(-1, 0), To = new Point(1, 0), Duration = new Duration(TimeSpan.FromSeconds(2)), RepeatBehavior = RepeatBehavior.Forever };
            PointAnimation end = new PointAnimation { From = new Point(0, 0), To = new Point(2, 0), Duration = new Duration(TimeSpan.FromSeconds(2)), RepeatBehavior = RepeatBehavior.Forever };
            this.HomeLogoShine.BeginAnimation(UIElement.OpacityProperty, alpha);
            ((LinearGradientBrush)this.HomeLogoShine.Fill).BeginAnimation(LinearGradientBrush.StartPointProperty, start);
            ((LinearGradientBrush)this.HomeLogoShine.Fill).BeginAnimation(LinearGradientBrush.EndPointProperty, end);
        }
        catch
        { }
    }

    /// <summary>
    /// BrushConverter parses strings such as "#FF2E9E5B" into a solid colour brush; the result is
    /// typed only as Brush.
    /// </summary>
    private static Brush FromHex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

    private static Brush VerticalGradient(string topHex, string bottomHex)
    {
        // Relative points from top centre (0.5, 0) to bottom centre (0.5, 1) give a top-to-bottom
        // gradient.
        LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        // The cast to SolidColorBrush is what lets the Color be taken from FromHex's result.
        brush.GradientStops.Add(new GradientStop(((SolidColorBrush)FromHex(topHex)).Color, 0.0));
        brush.GradientStops.Add(new GradientStop(((SolidColorBrush)FromHex(bottomHex)).Color, 1.0));
        // Freezing makes the brush read-only, which a static brush shared by every instance needs.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Reloads home content from the fetched services manifest. Safe to call
    /// again. Background first, then status/version.
    /// </summary>
    public void ReloadFromServices()
    {
        // The background is reloaded before Refresh recomputes the button and status text.
        this.LoadBackground();
        this.Refresh();
    }

    /// <summary>
    /// Background da home, definido pelos serviços remotos. Cobre GIFs, vídeo
    /// (mp4/wmv via MediaElement, em loop) e imagens estáticas. Qualquer falha
    /// cai no embutido.
    /// </summary>
    public void LoadBackground()
    {
        // A null AppServices yields a null uri here, so a page built before services arrive shows
        // the embedded background.
        string uri = Core.AppServices?.HomeBackgroundUri;

        if (Core.OfflineMode || string.IsNullOrEmpty(uri))
        {
            this.LoadFallbackBackground();
            return;
        }

        try
        {
            // The effect only affects static images. Any value other than "static", including
            // unknown values, turns the slow zoom on, and video and GIF always turn it off.
            string effect = (Core.AppServices?.HomeBackgroundEffect ?? "zoom").Trim().ToLowerInvariant();
            // Only the lower-cased path is checked, so a query string doesn't hide the extension:
            // a path ending "/bg.MP4" followed by "?v=2" still matches ".mp4". A relative or
            // malformed uri throws here and ends in the fallback.
            string path = new Uri(uri, UriKind.Absolute).AbsolutePath.ToLowerInvariant();

            if (path.EndsWith(".mp4", StringComparison.Ordinal) || path.EndsWith(".wmv", StringComparison.Ordinal))
            {
                this.ShowVideoBackground(uri);
            }
            else if (path.EndsWith(".gif", StringComparison.Ordinal))
            {
                this.ShowGifBackground(uri);
            }
            else
            {
                // Only exceptions thrown while creating or assigning the image reach the catch;
                // the ImageFailed and MediaFailed handlers below fall back for errors raised later
                // during loading.
                this.ShowImageBackground(new BitmapImage(new Uri(uri, UriKind.Absolute)), effect != "static");
            }
        }
        catch (Exception ex)
        {
            Launcher.assets.Log.Error("Falha ao carregar o fundo remoto — usando o embutido.", ex);
            this.LoadFallbackBackground();
        }
    }

    /// <summary>
    /// Background embutido (images/home_background.jpg).
    /// </summary>
    private void LoadFallbackBackground()
    {
        try
        {
            // A pack URI to the image built into the application. If even that fails, the catch
            // leaves whatever background was already showing.
            this.ShowImageBackground(new BitmapImage(new Uri("pack://application:,,,/images/home_background.jpg", UriKind.Absolute)), true);
        }
        catch
        { }
    }

    /// <summary>
    /// Order matters. The video is stopped and hidden first, and the GIF behaviour is cleared
    /// before Source is set, so a GIF from an earlier load doesn't keep overwriting the new image.
    /// </summary>
    private void ShowImageBackground(BitmapImage image, bool zoom)
    {
        this.StopVideoBackground();
        ImageBehavior.SetAnimatedSource(this.HomeBackground, null);
        this.HomeBackground.Visibility = Visibility.Visible;
        this.HomeBackground.Source = image;
        this.SetBackgroundZoom(zoom);
    }

    /// <summary>
    /// GIFs are never zoomed. ImageBehavior supplies the frames itself, so Source is not set
    /// directly, and the animation repeats forever.
    /// </summary>
    private void ShowGifBackground(string uri)
    {
        this.StopVideoBackground();
        this.HomeBackground.Visibility = Visibility.Visible;
        this.SetBackgroundZoom(false);
        BitmapImage gif = new BitmapImage(new Uri(uri, UriKind.Absolute));
        ImageBehavior.SetAnimatedSource(this.HomeBackground, gif);
        ImageBehavior.SetRepeatBehavior(this.HomeBackground, RepeatBehavior.Forever);
    }

    /// <summary>
    /// Hidden rather than Collapsed keeps the image's layout space while the video plays over it.
    /// Position is reset so a reused player starts from the beginning.
    /// </summary>
    private void ShowVideoBackground(string uri)
    {
        this.SetBackgroundZoom(false);
        ImageBehavior.SetAnimatedSource(this.HomeBackground, null);
        this.HomeBackground.Visibility = Visibility.Hidden;
        this.HomeBackgroundVideo.Visibility = Visibility.Visible;
        this.HomeBackgroundVideo.Source = new Uri(uri, UriKind.Absolute);
        this.HomeBackgroundVideo.Position = TimeSpan.Zero;
        this.HomeBackgroundVideo.Play();
    }

    /// <summary>
    /// Stop and a null Source release the current media. Errors are ignored, but hiding the player
    /// still happens because it sits outside the try.
    /// </summary>
    private void StopVideoBackground()
    {
        try
        {
            this.HomeBackgroundVideo.Stop();
            this.HomeBackgroundVideo.Source = null;
        }
        catch
        { }

        this.HomeBackgroundVideo.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Loops the video by rewinding to zero and playing again each time it reaches the end.
    /// </summary>
    private void HomeBackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        this.HomeBackgroundVideo.Position = TimeSpan.Zero;
        this.HomeBackgroundVideo.Play();
    }

    /// <summary>
    /// The error is logged and the embedded image is shown; that path calls StopVideoBackground,
    /// which hides the failed player.
    /// </summary>
    private void HomeBackgroundVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        Launcher.assets.Log.Error("Vídeo de fundo falhou — usando o embutido.", e.ErrorException);
        this.LoadFallbackBackground();
    }

    /// <summary>
    /// Scale goes from 1.0 to 1.08 over 35 s and back again, one 70 s cycle. The same animation
    /// drives X and Y so the aspect ratio holds. To turn zoom off, the animations are removed
    /// before 1.0 is set, because a running animation would mask the base value.
    /// </summary>
    private void SetBackgroundZoom(bool enabled)
    {
        try
        {
            if (enabled)
            {
                DoubleAnimation animation = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.08,
                    Duration = new Duration(TimeSpan.FromSeconds(35)),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                this.BackgroundZoom.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                this.BackgroundZoom.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
            }
            else
            {
                this.BackgroundZoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                this.BackgroundZoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                this.BackgroundZoom.ScaleX = 1.0;
                this.BackgroundZoom.ScaleY = 1.0;
            }
        }
        catch
        { }
    }

    /// <summary>
    /// Any load failure of the background image switches to the embedded one.
    /// </summary>
    private void HomeBackground_ImageFailed(object sender, ExceptionRoutedEventArgs e) => this.LoadFallbackBackground();

    /// <summary>
    /// Updates the state of the action button and status texts.
    /// </summary>
    public void Refresh()
    {
        // Branch order sets precedence: queued, updating, repairing, removing, extracting,
        // downloading, launching, auto-play countdown, update needed, installed, then not
        // installed. For example, a world that is Updating and also Downloading shows the update
        // text, not "Baixando". Progress states always disable the button.
        World world = Core.PrimaryWorld;

        // Disabled is compared with true, so a null Disabled counts as enabled. A null world is
        // still passed to RefreshPlayOld, which checks for null itself.
        if (world == null || world.Disabled == true)
        {
            // Sem mundo disponível: o botão fica indisponível.
            this.UpdatedBadgeText = null;
            this.SetAction("Indisponível", false, RedBackground, RedBorder);
            this.HideProgress();
            this.StatusLine.Text = string.Empty;
            this.RefreshPlayOld(world, false);
            return;
        }

        // Bloqueio enquanto houver operação em andamento.
        bool busy = Core.Pipeline.OperationInProgress;

        // This label stays enabled even while another operation runs, so a click can reach the
        // queue-cancel path in ActionButton_Click.
        if (world.UpdateQueue)
        {
            this.SetAction("Na fila (clique para cancelar)", true, AmberBackground, AmberBorder);
            this.HideProgress();
        }
        else if (world.Updating)
        {
            if (world.Removing)
            {
                this.SetProgressState("Limpando arquivos — " + TuplePercentText(world) + "%", TuplePercentValue(world), AmberFill);
            }
            else if (world.Downloading)
            {
                // Download phases use world.Progression as a ready percentage. The other phases
                // compute it from TupleProgress via TuplePercentValue.
                this.SetProgressState("Atualizando — " + world.Progression + "%", world.Progression, AmberFill);
            }
            else if (world.Extracting)
            {
                // A null TupleProgress makes this comparison false, so it falls to "Validando
                // arquivos" at 0%. Only an explicit total of 0 is treated as restoring a backup.
                if (world.TupleProgress?.Item1 == 0L)
                {
                    this.SetAction("Restaurando backup", false, AmberBackground, AmberBorder);
                    this.HideProgress();
                }
                else
                {
                    this.SetProgressState("Validando arquivos — " + TuplePercentText(world) + "%", TuplePercentValue(world), AmberFill);
                }
            }
            else
            {
                // Updating with none of the phase flags set is shown as backup generation.
                this.SetAction("Gerando backup", false, AmberBackground, AmberBorder);
                this.HideProgress();
            }
        }
        else if (world.Repairing)
        {
            // Fases análogas ao update.
            if (world.Removing)
            {
                // The repair branch mirrors the update branch, but its removing phase is labelled
                // as updating files.
                this.SetProgressState("Atualizando arquivos — " + TuplePercentText(world) + "%", TuplePercentValue(world), AmberFill);
            }
            else if (world.Downloading)
            {
                this.SetProgressState("Reparando — " + world.Progression + "%", world.Progression, AmberFill);
            }
            else if (world.Extracting)
            {
                if (world.TupleProgress?.Item1 == 0L)
                {
                    this.SetAction("Restaurando backup", false, AmberBackground, AmberBorder);
                    this.HideProgress();
                }
                else
                {
                    this.SetProgressState("Validando arquivos — " + TuplePercentText(world) + "%", TuplePercentValue(world), AmberFill);
                }
            }
            else
            {
                this.SetAction("Gerando backup", false, AmberBackground, AmberBorder);
                this.HideProgress();
            }
        }
        else if (world.Removing)
        {
            this.SetProgressState("Desinstalando — " + TuplePercentText(world) + "%", TuplePercentValue(world), RedFill);
        }
        else if (world.Extracting)
        {
            this.SetProgressState("Extraindo — " + TuplePercentText(world) + "%", TuplePercentValue(world), EmeraldFill);
        }
        else if (world.Downloading)
        {
            this.SetProgressState("Baixando — " + world.Progression + "%", world.Progression, EmeraldFill);
        }
        else if (Core.Pipeline.IsLaunchingClient)
        {
            // Checked only after every world operation flag, so an active download or extraction
            // label wins over this one.
            this.SetAction("Abrindo o jogo…", false, EmeraldBackground, EmeraldBorder);
            this.HideProgress();
        }
        else if (this.AutoPlayActive)
        {
            // Countdown de auto-play: o botão anuncia a entrada e qualquer clique cancela.
            this.SetAction("Entrando em " + this.AutoPlaySecondsLeft + "… (clique para cancelar)", true, EmeraldBackground, EmeraldBorder);
            this.HideProgress();
        }
        else if (world.NeedUpdate)
        {
            // Idle actions are enabled only when no pipeline operation is running.
            this.SetAction("Atualizar", !busy, AmberBackground, AmberBorder);
            this.HideProgress();
        }
        else if (world.Installed)
        {
            this.SetAction("Jogar", !busy, EmeraldBackground, EmeraldBorder);
            this.HideProgress();
        }
        else
        {
            this.SetAction("Baixar", !busy, EmeraldBackground, EmeraldBorder);
            this.HideProgress();
        }

        // Sem estado de instalado/atualizado, o selo some.
        if (busy || !world.Installed || world.NeedUpdate)
        {
            // The badge survives only while the world is idle, installed and up to date; any other
            // state discards it for good.
            this.UpdatedBadgeText = null;
        }

        if (Core.OfflineMode)
        {
            // Offline mode takes precedence over the badge. The installed version falls back to
            // "build " plus InternalVersion when InstalledClientVersion is null.
            this.StatusLine.Text = "Sem conexão com o servidor do launcher — modo offline" + (world.Installed ? " (versão instalada: " + (world.InstalledClientVersion ?? "build " + world.InternalVersion) + ")" : string.Empty);
            this.StatusLine.Foreground = GoldForeground;
        }
        else if (this.UpdatedBadgeText != null)
        {
            // Selo de confirmação após uma atualização concluída.
            this.StatusLine.Text = this.UpdatedBadgeText;
            this.StatusLine.Foreground = BadgeForeground;
        }
        else
        {
            this.StatusLine.Text = world.Installed ? "Versão instalada: " + (world.InstalledClientVersion ?? "build " + world.InternalVersion) : string.Empty;
            this.StatusLine.Foreground = StatusForeground;
        }

        this.RefreshPlayOld(world, busy);
    }

    private void SetAction(string text, bool enabled, Brush background, Brush border)
    {
        // This leaves the progress bar alone, so every caller follows it with HideProgress or uses
        // SetProgressState.
        this.ActionButton.Content = text;
        this.ActionButton.IsEnabled = enabled;
        this.ActionButton.Background = background;
        this.ActionButton.BorderBrush = border;
    }

    /// <summary>
    /// Modo progresso: botão desativado com a barra de preenchimento visível.
    /// </summary>
    private void SetProgressState(string text, double percent, Brush fill)
    {
        // The track brushes replace the action colours, and the fill brush carries the phase
        // colour: emerald, amber or red.
        this.SetAction(text, false, TrackBackground, TrackBorder);
        this.ActionButton.ProgressBrush = fill;
        this.ActionButton.Progress = percent;
        this.ActionButton.ShowProgress = true;
    }

    private void HideProgress()
    {
        this.ActionButton.ShowProgress = false;
        this.ActionButton.Progress = 0;
    }

    private static double TuplePercentValue(World world)
    {
        Tuple<long, long> progress = world.TupleProgress;
        // Item1 is the total and Item2 the amount done. (200, 50) gives 25.0, (100, 150) is capped
        // to 100, and a null tuple or a total of 0 or less gives 0, which avoids a division by
        // zero.
        return progress == null || progress.Item1 <= 0L ? 0.0 : Math.Min(100.0, progress.Item2 * 100.0 / progress.Item1);
    }

    /// <summary>
    /// Floored before formatting, so 66.67 is shown as "66", never rounded up to 100 before
    /// completion.
    /// </summary>
    private static string TuplePercentText(World world) => Math.Floor(TuplePercentValue(world)).ToString();

    /// <summary>
    /// Chamado após atualizar com sucesso: mostra na linha de status a
    /// confirmação de que foi atualizado (e a versão).
    /// </summary>
    public void ShowUpdatedBadge(string version)
    {
        // The text is only stored here; Refresh decides whether it appears, and clears it when the
        // world isn't idle, installed and up to date.
        this.UpdatedBadgeText = "✓ Atualizado para a versão " + version;
        this.Refresh();
    }

    /// <summary>
    /// "Jogar com a versão antiga" ao lado do botão principal, visível só
    /// quando o mundo está instalado, com update pendente que falhou, e nada
    /// está em andamento.
    /// </summary>
    private void RefreshPlayOld(World world, bool busy)
    {
        // The button appears only after an update was needed and failed, and while nothing else is
        // running or launching.
        bool visible = world != null
                       && world.Disabled != true
                       && world.Installed
                       && world.NeedUpdate
                       && world.UpdateFailed
                       && !busy
                       && !Core.Pipeline.IsLaunchingClient;

        this.SetPlayOldVisible(visible);
    }

    /// <summary>
    /// Animação: acende e apaga continuamente (oscilação entre 0.45 e 1) para
    /// destacar o botão do jogo antigo.
    /// </summary>
    private void SetPlayOldVisible(bool visible)
    {
        // PlayOldPulsing keeps each Refresh from restarting the pulse, which would reset its
        // phase. Opacity goes from 0.45 to 1 in 0.7 s and back, a 1.4 s cycle.
        this.PlayOldButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        if (visible && !this.PlayOldPulsing)
        {
            this.PlayOldPulsing = true;

            try
            {
                DoubleAnimation pulse = new DoubleAnimation
                {
                    From = 0.45,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromSeconds(0.7)),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };

                this.PlayOldButton.BeginAnimation(UIElement.OpacityProperty, pulse);
            }
            catch
            { }
        }
        else if (!visible && this.PlayOldPulsing)
        {
            this.PlayOldPulsing = false;

            try
            {
                // The animation is removed before Opacity is reset to 1, because the running
                // animation would otherwise mask the base value.
                this.PlayOldButton.BeginAnimation(UIElement.OpacityProperty, null);
                this.PlayOldButton.Opacity = 1.0;
            }
            catch
            { }
        }
    }

    /// <summary>
    /// Countdown de 3s ativo.
    /// </summary>
    public bool AutoPlayActive => this.AutoPlayTimer != null;

    /// <summary>
    /// Inicia o countdown de auto-play: 3s de aviso e entra sozinho.
    /// Não roda com o mundo indisponível, não instalado, desatualizado, em fila
    /// ou com operação em andamento.
    /// </summary>
    public void BeginAutoPlayCountdown()
    {
        World world = Core.PrimaryWorld;

        // Checking AutoPlayActive first means a repeated call can't create a second timer.
        if (this.AutoPlayActive
            || world == null
            || world.Disabled == true
            || !world.Installed
            || world.NeedUpdate
            || world.UpdateQueue
            || Core.Pipeline.OperationInProgress)
        {
            return;
        }

        Launcher.assets.Log.Info("Auto-play: countdown iniciado.");

        // With 3 seconds and a 1 s interval, the page shows 3 at once, then 2 and 1 on the first
        // two ticks, and plays on the third.
        this.AutoPlaySecondsLeft = 3;
        this.AutoPlayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        this.AutoPlayTimer.Tick += this.AutoPlayTimer_Tick;
        this.AutoPlayTimer.Start();
        // Refresh is called right away so the button shows the countdown at once, not a second
        // later.
        this.Refresh();
    }

    /// <summary>
    /// Trace: the first tick takes 3 to 2 and the second 2 to 1, each only redrawing; the third
    /// reaches 0, stops the timer and plays.
    /// </summary>
    private async void AutoPlayTimer_Tick(object sender, EventArgs e)
    {
        this.AutoPlaySecondsLeft--;

        if (this.AutoPlaySecondsLeft > 0)
        {
            this.Refresh();
            return;
        }

        // 3s acabaram: para o timer e entra no jogo.
        this.StopAutoPlayTimer();
        this.Refresh();

        // Passes true, not the CloseAppOnPlay setting that a manual play uses.
        await Core.Pipeline.PlayAsync(Core.PrimaryWorld, true);
        this.Refresh();
    }

    private void StopAutoPlayTimer()
    {
        if (this.AutoPlayTimer == null)
        {
            return;
        }

        this.AutoPlayTimer.Stop();
        // Unhooking the handler and nulling the field make AutoPlayActive false and leave the
        // stopped timer holding no reference to the page.
        this.AutoPlayTimer.Tick -= this.AutoPlayTimer_Tick;
        this.AutoPlayTimer = null;
    }

    private void CancelAutoPlay()
    {
        if (!this.AutoPlayActive)
        {
            return;
        }

        // Logs and refreshes only when a countdown was active; the guard above makes repeated
        // calls do nothing.
        Launcher.assets.Log.Info("Auto-play cancelado pelo jogador.");
        this.StopAutoPlayTimer();
        this.Refresh();
    }

    // Qualquer clique na página cancela o auto-play; o clique é marcado Handled
    // antes de chegar aos filhos.
    private void Page_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Without a countdown the event is left unhandled, so ordinary clicks reach the buttons.
        if (!this.AutoPlayActive)
        {
            return;
        }

        this.CancelAutoPlay();
        e.Handled = true;
    }

    /// <summary>
    /// Destaca a engrenagem de configurações e marca o reparo na MainWindow.
    /// </summary>
    public void HighlightRepair()
    {
        // Both calls are skipped when Core.MainWindow is null.
        Core.MainWindow?.PulseSettingsIcon();
        Core.MainWindow?.MarkRepairAttention();
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        World world = Core.PrimaryWorld;

        // While any operation runs, clicks do nothing, including the click that would cancel a
        // queued update.
        if (world == null || world.Disabled == true || Core.Pipeline.OperationInProgress)
        {
            return;
        }

        if (world.UpdateQueue)
        {
            // Clique no botão durante a fila cancela o pedido.
            world.UpdateQueue = false;
            this.Refresh();
            return;
        }

        // Installed with an update pending runs the update, not installed runs the install, and
        // installed and current plays the game.
        if (world.Installed && world.NeedUpdate)
        {
            await Core.Pipeline.UpdateAsync(world);
        }
        else if (!world.Installed)
        {
            await Core.Pipeline.InstallAsync(world);
        }
        else
        {
            await Core.Pipeline.PlayAsync(world, Core.AppSettings.CloseAppOnPlay);
        }

        // Redraws once the awaited operation finishes, after any Changed refreshes raised during
        // it.
        this.Refresh();
    }

    private async void PlayOld_Click(object sender, RoutedEventArgs e)
    {
        World world = Core.PrimaryWorld;

        // Só joga a versão antiga se instalado e não ocupado.
        if (world == null || world.Disabled == true || !world.Installed || Core.Pipeline.OperationInProgress || Core.Pipeline.IsLaunchingClient)
        {
            return;
        }

        Launcher.assets.Log.Info("Mundo '" + world.Name + "': jogador optou por jogar com a versão antiga (update pendente/falhou).");

        // The third argument is a note passed to LaunchAsync along with the launch.
        await Core.Pipeline.LaunchAsync(world, Core.AppSettings.CloseAppOnPlay, "VERSÃO ANTIGA — update pendente ignorado pelo jogador");

        this.Refresh();
    }

    /// <summary>
    /// Acionado pela engrenagem da MainWindow.
    /// </summary>
    public async void RequestRepair()
    {
        World world = Core.PrimaryWorld;

        // Repair is refused in offline mode as well as while busy.
        if (world == null || world.Disabled == true || !world.Installed || Core.Pipeline.OperationInProgress || Core.OfflineMode)
        {
            return;
        }

        await Core.Pipeline.RepairAsync(world);
        this.Refresh();
    }

    public void RequestOpenFolder()
    {
        try
        {
            string path = Core.PrimaryWorld?.GetInstallRoot(false);
            if (path == null)
            {
                return;
            }
            // The using only releases the process handle; the Explorer window stays open.
            using (Process.Start("explorer.exe", path)) { }
        }
        catch
        { }
    }

    public async void RequestUninstall()
    {
        World world = Core.PrimaryWorld;

        // Unlike repair and play, Disabled isn't checked here, so a disabled but installed world
        // can still be uninstalled.
        if (world == null || !world.Installed || Core.Pipeline.OperationInProgress || Core.OfflineMode)
        {
            return;
        }

        // Any answer other than Yes, including closing the dialog, cancels the uninstall.
        if (MessageBox.Show(
            "Desinstalar o client?\n\nOs arquivos do jogo e TODAS as configurações salvas (contas, atalhos, minimapa) serão removidos deste computador.\n\nDeseja continuar?",
            "ZaldeRia Launcher",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await Core.Pipeline.UninstallAsync(world);
        this.Refresh();
    }

    private static void OpenExternalLink(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        try
        {
            using Process process = new Process();
            // With shell execute the address opens in the system's default handler. Disposing the
            // Process object doesn't close what it started, and failures are ignored.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = url;
            process.Start();
        }
        catch
        { }
    }

    /// <summary>
    /// A null AppServices or missing link gives null, which OpenExternalLink ignores.
    /// </summary>
    private void Discord_Click(object sender, RoutedEventArgs e) => OpenExternalLink(Core.AppServices?.Discord);

    private void Instagram_Click(object sender, RoutedEventArgs e) => OpenExternalLink(Core.AppServices?.Instagram);

    /// <summary>
    /// The site link comes from the primary world, not from the services manifest.
    /// </summary>
    private void Website_Click(object sender, RoutedEventArgs e) => OpenExternalLink(Core.PrimaryWorld?.Website);
}
