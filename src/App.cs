/*
 * Loads a XAML window from an embedded resource, wires its named controls to one static video
 * trimmer, and exports a chosen time range as MP4 through Windows.Media.Editing. Shared static
 * fields carry the state: d is the media duration, a and b are the start and end marks, and p is
 * the playhead, all in seconds. Timeline drags are stored by Queue and applied once per display
 * frame by Flush, while Sync attaches the render handler only while playback, a pending drag or
 * mouse capture needs it. Navigation, appearance preferences, drag-and-drop and window state
 * changes all call Idle and VisibilityChanged so that playback and animations stop when the editor
 * is not shown. Saving renders into a temporary file beside the target, then moves it over or
 * replaces the target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

internal static class App {
  static Window w;
  static MediaElement v;
  static Canvas bar;
  /// <summary>
  /// d stays 0 until MediaOpened supplies a duration; Mark keeps 0 &lt;= a &lt; b &lt;= d with at
  /// least a small gap between the marks.
  /// </summary>
  static double d, a, b, p;
  static bool playing, repeat, busy;
  static string src;
  /// <summary>
  /// Set on mouse down to "left", "right" or "seek"; Flush uses it to decide whether target moves a
  /// mark or the playhead.
  /// </summary>
  static string drag;
  /// <summary>
  /// attached mirrors whether Frame is subscribed, so Sync never adds or removes it twice; pending
  /// means a queued drag target is waiting for Flush; closing makes Visible false for good once the
  /// window has closed.
  /// </summary>
  static bool attached, pending, closing;
  static double target;
  /// <summary>
  /// Index into names, descriptions and links; 0 is the editor and the only view where Visible can
  /// be true.
  /// </summary>
  static int view;
  /// <summary>
  /// Holds the last 1/60-second slot handled by Frame, so a second callback in the same slot
  /// returns early.
  /// </summary>
  static long lastFrame = -1;
  static readonly string[] names = {"Home", "Donate", "Privacy", "Settings"};
  static readonly string[] descriptions = {
    "Trim a video and save a copy on this computer.",
    "If Trimly makes your day a little easier, consider supporting its development. Every contribution is appreciated, never expected.",
    "Trimly processes video on your PC. It does not upload your clips or send usage analytics.",
    "Customize how Trimly looks and moves."};
  static readonly Button[] links = new Button[names.Length];
  static bool animating;
  /// <summary>
  /// null follows the system animation settings; true or false forces motion on or off.
  /// </summary>
  static bool? motionOverride;
  static readonly string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.
    LocalApplicationData), "Trimly", "appearance.txt");
  static readonly string[] labels = {"Background", "Accent", "Typeface", "Motion", "Home waveform"};
  static readonly string[][] options = {new [] {"Charcoal", "Black", "Slate"}, new [] {"White", "Mint", "Apricot"},
    new [] {"Consolas", "Segoe UI"}, new [] {"System", "On", "Off"}, new [] {"Show", "Hide"}};
  /// <summary>
  /// One selected index per labels entry, pointing into the matching options row; the defaults here
  /// and in the "defaults" handler both select Charcoal, White, Segoe UI, On and Show.
  /// </summary>
  static readonly int[] values = {0, 0, 1, 1, 0};
  static readonly Button[] choices = new Button[labels.Length];
  /// <summary>
  /// The background defined in XAML, captured in Configure so that Background index 0 can restore
  /// it.
  /// </summary>
  static Brush original;
  static bool dropping;
  /// <summary>
  /// dragVersion rises with every ShowDrop and PreviewDragLeave, so a deferred hide runs only if no
  /// newer drag event came in; copyAttempt lets only the latest CopyTag reset the button label.
  /// </summary>
  static int dragVersion, copyAttempt;

  /// <summary>
  /// Trims src to the range from start to end and renders it to dst as an MP4 with the source's
  /// width, height and frame rate; dst must already exist because it is opened with
  /// GetFileFromPathAsync.
  /// </summary>
  static async Task Export(string src, string dst, double start, double end) {
    var clip = await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(src).AsTask()).AsTask();
    clip.TrimTimeFromStart = TimeSpan.FromSeconds(start);
    // TrimTimeFromEnd counts back from the clip's end, so for a 60 s clip and end = 45 it trims 15
    // s; clamping end to the duration keeps this value from going negative.
    clip.TrimTimeFromEnd = clip.OriginalDuration - TimeSpan.FromSeconds(Math.Min(end, clip.OriginalDuration.
      TotalSeconds));
    var c = new MediaComposition(); c.Clips.Add(clip);
    var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
    var video = clip.GetVideoEncodingProperties();
    profile.Video.Width = video.Width; profile.Video.Height = video.Height;
    profile.Video.FrameRate.Numerator = video.FrameRate.Numerator;
    profile.Video.FrameRate.Denominator = video.FrameRate.Denominator;
    // Bitrate has a floor: a 4,000,000 bps source is encoded at 6,000,000, while a 10,000,000 bps
    // source keeps its own rate.
    profile.Video.Bitrate = Math.Max(6000000u, video.Bitrate);
    var r = await c.RenderToFileAsync(await StorageFile.GetFileFromPathAsync(dst), MediaTrimmingPreference.
      Precise, profile).AsTask();
    // Any failure reason other than None becomes an exception whose message is the enum name,
    // which Save then shows to the user.
    if (r != TranscodeFailureReason.None) throw new Exception(r.ToString());
  }

  /// <summary>
  /// FindName returns null for an unknown name, which the cast passes through; an element of a
  /// different type throws InvalidCastException.
  /// </summary>
  static T Get<T>(string n) where T : class { return (T) w.FindName(n); }
  static Button B(string n) { return Get<Button>(n); }
  static TextBlock T(string n) { return Get<TextBlock>(n); }
  /// <summary>
  /// For example, 75.5 seconds formats as "00:01:15.50".
  /// </summary>
  static string Stamp(double x) { return TimeSpan.FromSeconds(x).ToString(@"hh\:mm\:ss\.ff"); }
  static bool Visible() { return !closing && w.IsVisible && w.WindowState != WindowState.Minimized && view == 0; }

  // The render event owns the visual clock. Attaching it before playback begins and detaching it after
  // pausing keeps Trimly at zero animation cost when idle.
  static void Sync() {
    // For example, a paused editor with no queued drag and no capture yields false, so the render
    // handler is removed.
    var wanted = Visible() && (playing || pending || bar.IsMouseCaptured);
    if (wanted == attached) return;
    if (wanted) CompositionTarget.Rendering += Frame; else CompositionTarget.Rendering -= Frame;
    attached = wanted;
  }

  // Throttle the precise head to about 60 updates per second while still using the display's frame
  // timing, avoiding dispatcher-timer precision changes and allocation churn during playback.
  static void Frame(object sender, EventArgs e) {
    // Converts the rendering time into a count of 1/60-second slots; on a 144 Hz display two or
    // three callbacks share a slot and all but the first return at the next line.
    var token = ((RenderingEventArgs) e).RenderingTime.Ticks * 60 / TimeSpan.TicksPerSecond;
    if (token == lastFrame) return; lastFrame = token;
    // A queued drag takes priority over playback polling for that frame.
    if (pending) { Flush(); return; }
    if (!playing) return;
    p = v.Position.TotalSeconds;
    if (p >= b) Finish(); else UpdateHead();
  }

  // Position already covers both external seeks and frame-loop updates.
  static void UpdateHead() {
    // Maps seconds to pixels as p / d times the track width and shifts the head 1 px left; the
    // .001 floor avoids division by zero before media is loaded.
    Canvas.SetLeft(Get<Border>("head"), p * bar.ActualWidth / Math.Max(.001, d) - 1);
    T("clock").Text = Stamp(p) + " / " + Stamp(d);
  }

  static void Flush() {
    // Repeated calls are no-ops once the queued target has been applied.
    if (!pending) return; pending = false;
    // With no media loaded the queued target is dropped rather than applied.
    if (d > 0) { if (drag == "seek") Seek(target); else Mark(drag == "left", target); }
    // Clearing pending may let Sync detach Frame when nothing is playing and the mouse is not
    // captured.
    Sync();
  }

  // Queue overwrites its target, so dozens of move events in one operating-system batch cost O(1).
  static void Queue(double x) {
    // Drag moves arriving while the editor is hidden are discarded instead of queued.
    if (!Visible()) return;
    target = x; pending = true; Sync();
  }

  static void VisibilityChanged() {
    if (!Visible()) {
      // Leaving the visible editor stops playback, drops any queued drag and ends a timeline drag,
      // so Sync below can detach the frame handler.
      if (playing) Pause(); pending = false;
      if (bar.IsMouseCaptured) bar.ReleaseMouseCapture();
    }
    Sync(); Idle();
  }

  static void Logo() {
    if (!MotionEnabled()) return;
    foreach (var name in new [] {"bracketL", "bracketR"}) {
      var m = new TranslateTransform();
      Get<UIElement>(name).RenderTransform = m;
      // Each bracket slides 14 px inward from its own side over 200 ms.
      m.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(name == "bracketL" ? -14 : 14, 0,
        TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.
        EaseOut } });
    }
    Fade(Get<UIElement>("stem"), 0, 1);
  }

  // Vertical motion is a subtle enhancement; opacity remains the primary cue, and both kinds of
  // animation stay off when motion is disabled.
  static void Enter(UIElement el) {
    Fade(el, 0, 1);
    if (!MotionEnabled()) return;
    var m = new TranslateTransform(); el.RenderTransform = m;
    m.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(7, 0, TimeSpan.FromMilliseconds(210)) {
      EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
  }

  // Hiding whole panels, not just their contents, is what makes the idle waveform a practical drop
  // target. A transparent grid inside a visible background panel can still receive hit tests.
  static void EditorState(bool loaded) {
    // Collapsed elements are removed from hit testing, unlike transparent ones.
    foreach (var name in new [] {"screen", "timeline", "actions"})
      Get<FrameworkElement>(name).Visibility = loaded ? Visibility.Visible : Visibility.Collapsed;
    Get<StackPanel>("empty").Visibility = loaded ? Visibility.Collapsed : Visibility.Visible;
    Idle();
    if (loaded) Enter(Get<StackPanel>("timeline"));
    else { Enter(Get<StackPanel>("empty")); Logo(); Idle(); }
  }

  static void Fade(UIElement el, double from, double to) {
    // Clearing the running animation first means the element shows its base opacity at once when
    // motion is off; FillBehavior.Stop then returns it to that base value when the fade ends.
    el.BeginAnimation(UIElement.OpacityProperty, null);
    if (!MotionEnabled()) return;
    var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(180));
    anim.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };
    anim.FillBehavior = FillBehavior.Stop;
    el.BeginAnimation(UIElement.OpacityProperty, anim);
  }

  static bool MotionEnabled() {
    // Both system flags must be on when no override is set.
    return motionOverride ?? (SystemParameters.ClientAreaAnimation && SystemParameters.UIEffects);
  }

  // The waveform only becomes an animation host when the instructional panel is being drawn.
  static void BuildWave() {
    var c = Get<Canvas>("wave");
    // Builds 44 bars as two mirrored halves of 22; phase is the distance from the centre. At phase
    // 0 the height is about 4 + 12 + 26·sin²(.45) ≈ 20.9, and the opacity falls from .75 to about
    // .14 at phase 21.
    for (int n = 0; n < 44; n++) {
      var phase = n % 22;
      var height = 4 + (1 - phase / 23.0) * (12 + 26 * Math.Pow(Math.Sin(phase * .68 + .45), 2));
      var bar = new Border {
        Width = 3, Height = height, CornerRadius = new CornerRadius(1.5), Background = Brushes.White,
        Opacity = .75 - phase * .029, RenderTransformOrigin = new Point(.5, .5),
        RenderTransform = new ScaleTransform(1, 1) };
      // Phase 0 sits at x = 142.5 on the left and 244.5 on the right, and each further phase steps
      // 6.6 px outward.
      Canvas.SetLeft(bar, 193.5 + (n < 22 ? -1 : 1) * (51 + phase * 6.6));
      Canvas.SetTop(bar, 36 - height / 2.0); c.Children.Add(bar);
    }
  }

  static void Idle() {
    // The waveform animates only when it is enabled in settings, no drag overlay is showing, the
    // editor is visible with the empty panel on screen, and motion is allowed.
    bool on = values[4] == 0 && !dropping && Visible() && Get<StackPanel>("empty").IsVisible
      && MotionEnabled();
    // Returns when nothing has changed, so repeated calls never restart the running animations.
    if (on == animating) return;
    animating = on; int n = 0;
    foreach (var bar in Get<Canvas>("wave").Children) {
      var t = (ScaleTransform) ((Border) bar).RenderTransform;
      if (!on) { t.BeginAnimation(ScaleTransform.ScaleYProperty, null); continue; }
      // Each bar shrinks from scale 1 to between .25 and .61 over 920 to 1440 ms and then
      // reverses; bars start 52 ms apart by phase, so the two halves move together.
      var anim = new DoubleAnimation(1, .25 + .12 * (n % 4), TimeSpan.FromMilliseconds(920 + 130 * (n % 5)))
        {
          AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
          BeginTime = TimeSpan.FromMilliseconds(n % 22 * 52),
          EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
      // Capping these endless animations at 30 fps limits rendering work while the home screen is
      // idle.
      Timeline.SetDesiredFrameRate(anim, 30); t.BeginAnimation(ScaleTransform.ScaleYProperty, anim); n++;
    }
  }

  /// <summary>
  /// Raised for any SystemParameters change; Idle re-reads the animation flags.
  /// </summary>
  static void MotionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) { Idle(); }

  static void Navigate(int index) {
    // view is set before VisibilityChanged, so leaving the editor already counts as hidden and
    // pauses playback.
    view = index; VisibilityChanged(); var e = Get<DockPanel>("editor"); var page = Get<ScrollViewer>("page");
    e.Visibility = view == 0 ? Visibility.Visible : Visibility.Collapsed;
    page.Visibility = view == 0 ? Visibility.Collapsed : Visibility.Visible;
    Get<StackPanel>("preferences").Visibility = view == 3 ? Visibility.Visible : Visibility.Collapsed;
    Get<StackPanel>("donations").Visibility = view == 1 ? Visibility.Visible : Visibility.Collapsed;
    T("copyStatus").Text = "";
    Get<StackPanel>("privacy").Visibility = view == 2 ? Visibility.Visible : Visibility.Collapsed;
    T("heading").Text = names[view]; T("body").Text = descriptions[view];
    w.Title = names[view] + " — Trimly";
    AutomationProperties.SetHelpText(w, descriptions[view]);
    for (int n = 0; n < links.Length; n++) {
      links[n].Foreground = (Brush) w.Resources[n == view ? "accent" : "soft"];
      links[n].Background = n == view ? (Brush) w.Resources["panel"] : Brushes.Transparent;
    }
    Idle();
    B("save").IsEnabled = d > 0 && view == 0;
    // UpdateLayout runs first so that a panel which has just become visible can accept focus.
    if (view != 0) { Enter(page); page.UpdateLayout();
      if (view == 3) choices[0].Focus(); else page.Focus(); page.ScrollToTop(); }
    else { e.UpdateLayout(); if (d > 0) Get<Border>("screen").Focus(); else B("choose").Focus(); }
  }

  // The header remains optically centered in both orientations. Moving the navigation under the heading
  // on narrow windows avoids clipped labels without changing wide-window spacing.
  static void Layout() {
    // Below 690 px the links move under the heading; below 430 px they shrink, and the margins
    // step down through 12, 6 and 3 px.
    Grid.SetRow(Get<StackPanel>("links"), w.ActualWidth < 690 ? 1 : 0);
    foreach (var b in links) {
      bool tiny = w.ActualWidth < 430;
      b.FontSize = tiny ? 12 : 14;
      b.Padding = new Thickness(tiny ? 6 : 12, 6, tiny ? 6 : 12, 6);
      double m = tiny ? 3 : w.ActualWidth < 760 ? 6 : 12;
      b.Margin = new Thickness(m, 2, m, 2);
    }
    Get<DockPanel>("root").Margin = w.WindowState == WindowState.Maximized ? new Thickness(8) : new Thickness(0);
  }

  /// <summary>
  /// Turns each index in values into a brush, a font or a motion setting; when persist is true,
  /// also writes the indexes as text such as "0,0,1,1,0".
  /// </summary>
  static void Apply(bool persist) {
    w.Background = values[0] == 0 ? original : values[0] == 1 ? Brushes.Black
      : new SolidColorBrush(Color.FromRgb(27, 34, 44));
    w.Resources["accent"] = values[1] == 0 ? Brushes.White : values[1] == 1
      ? new SolidColorBrush(Color.FromRgb(163, 244, 217)) : new SolidColorBrush(Color.FromRgb(255, 205, 163));
    // Motion index 0 (System) gives null, 1 (On) gives true and 2 (Off) gives false.
    w.FontFamily = new FontFamily(options[2][values[2]]); motionOverride = values[3] == 0 ? (bool?) null
      : values[3] == 1; Get<Canvas>("wave").Visibility = values[4] == 0 ? Visibility.Visible : Visibility.Hidden;
    for (int n = 0; n < labels.Length; n++) {
      choices[n].Content = options[n][values[n]] + "  ›";
      AutomationProperties.SetName(choices[n], labels[n] + ", " + options[n][values[n]] + ", change");
    }
    // links is still empty during the first Apply, which Configure runs before Setup creates the
    // navigation buttons.
    if (links[view] != null) links[view].Foreground = (Brush) w.Resources["accent"]; Idle();
    T("status").Text = "Preferences are saved on this PC.";
    // A failed write changes only the status text; the settings stay in force for this session.
    if (persist) try {
      Directory.CreateDirectory(Path.GetDirectoryName(config));
      File.WriteAllText(config, string.Join(",", values));
    } catch (Exception) { T("status").Text = "Could not save preferences. Changes apply to this session."; }
  }

  static void Configure() {
    original = w.Background;
    try {
      // A missing file or folder raises an IOException subclass, which is ignored so the defaults
      // stay.
      var saved = File.ReadAllText(config).Split(',');
      for (int n = 0; n < Math.Min(values.Length, saved.Length); n++) {
        // Only in-range numbers are taken; an entry such as "7" or "x" leaves that setting at its
        // default.
        int x; if (int.TryParse(saved[n], out x) && x >= 0 && x < options[n].Length) values[n] = x;
      }
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
    for (int n = 0; n < labels.Length; n++) {
      // index is copied so each click handler uses its own row rather than the loop variable.
      var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) }; int index = n;
      var b = choices[n] = new Button { MinWidth = 124, ToolTip = "Click to cycle through options" };
      // Each click moves to the next option and wraps around, for example Typeface 1 becomes (1 +
      // 1) % 2 = 0.
      b.Click += (sender, _) => { values[index] = (values[index] + 1) % options[index].Length; Apply(true); };
      b.MouseEnter += Hover; b.MouseLeave += Hover;
      DockPanel.SetDock(b, Dock.Right); row.Children.Add(b);
      row.Children.Add(new TextBlock { Text = labels[n], VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap });
      Get<StackPanel>(n < 3 ? "options" : "personal").Children.Add(row);
    }
    B("defaults").Click += (_, __) => {
      Array.Clear(values, 0, values.Length); values[2] = 1; values[3] = 1; Apply(true);
    };
    Apply(false);
    // WPF also routes drag events through out-of-app windows while the pointer is between targets.
    // Hiding as soon as the Window preview sees that gap makes invalid drags return to the waveform
    // immediately; valid drags remain visible because the editor panel itself then receives the event.
    w.PreviewDragEnter += DragOver;
    w.PreviewDragOver += DragOver;
    // The hide is posted to the dispatcher; if a DragEnter or DragOver arrives first, ShowDrop
    // raises dragVersion and the posted hide does nothing.
    w.PreviewDragLeave += (_, __) => { var token = dragVersion = dragVersion + 1;
      w.Dispatcher.BeginInvoke((Action) (() => { if (token == dragVersion) HideDrop(); })); };
    // The drop is checked again, because Load is only called for a path that DropPath accepts.
    w.PreviewDrop += (s, e) => { string path = DropPath(e.Data); HideDrop();
      e.Handled = true; e.Effects = path == null ? DragDropEffects.None : DragDropEffects.Copy;
      if (path != null) Load(path); };
  }

  static string DropPath(System.Windows.IDataObject data) {
    var files = data.GetData(DataFormats.FileDrop) as string[];
    // Exactly one existing file is accepted, and only with one of the listed extensions; anything
    // else returns null.
    if (files == null || files.Length != 1 || !File.Exists(files[0])) return null;
    return Array.IndexOf(new [] {".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".webm", ".mpg", ".mpeg"},
      Path.GetExtension(files[0]).ToLowerInvariant()) < 0 ? null : files[0];
  }
  static void ShowDrop(bool valid) {
    dragVersion++;
    T("dropTitle").Text = valid ? "Drop your video here" : "Choose one video file";
    T("dropInfo").Text = valid ? "Release to open in Trimly" : "Try an MP4, MOV or MKV file.";
    // The texts are refreshed on every drag event, but the overlay is shown and animated only once
    // per drag.
    if (dropping) return;
    dropping = true; Idle(); Get<Grid>("dropzone").Visibility = Visibility.Visible;
    Enter(Get<Grid>("targetBox"));
  }
  static void HideDrop() { dropping = false; Get<Grid>("dropzone").Visibility = Visibility.Collapsed; Idle(); }
  static void DragOver(object sender, DragEventArgs e) {
    // Ignores the event during an export and for data that carries no file list.
    if (busy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
    bool valid = DropPath(e.Data) != null;
    ShowDrop(valid);
    e.Effects = valid ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = true;
  }
  static void CopyAddress(string name, string message) {
    try {
      // Clipboard.SetText throws ExternalException when another process holds the clipboard.
      System.Windows.Clipboard.SetText(T(name).Text);
      T("copyStatus").Text = message;
    } catch (System.Runtime.InteropServices.ExternalException) {
      T("copyStatus").Text = "Clipboard busy. Please try again.";
    }
  }
  static async void CopyTag() {
    // Later clicks raise copyAttempt, so only the most recent click's delay resets the label.
    int attempt = ++copyAttempt;
    var b = B("cashCopy"); T("copyStatus").Text = "";
    try { System.Windows.Clipboard.SetText(T("cashTag").Text); }
    catch (System.Runtime.InteropServices.ExternalException) {
      b.Content = "Copy tag"; T("copyStatus").Text = "Clipboard busy. Please try again.";
      return;
    }
    b.Content = "Copied ✓";
    await Task.Delay(2000);
    if (copyAttempt == attempt) b.Content = "Copy tag";
  }

  static void Setup() {
    // The waveform is built before Configure, since Apply calls Idle, which walks the wave bars.
    BuildWave(); Configure();
    SystemParameters.StaticPropertyChanged += MotionChanged;
    for (int n = 0; n < links.Length; n++) {
      links[n] = new Button { Content = names[n], Background = Brushes.Transparent,
        Padding = new Thickness(4, 5, 4, 5), Margin = new Thickness(1) };
      Get<StackPanel>("links").Children.Add(links[n]);
      int i = n; links[n].Click += (_, __) => Navigate(i);
    }
    B("close").Click += (_, __) => w.Close();
    B("cashCopy").Click += (_, __) => CopyTag();
    B("paypalCopy").Click += (_, __) => CopyAddress("paypalEmail", "PayPal email copied.");
    B("cashOpen").Click += (_, __) => {
      try { Process.Start(new ProcessStartInfo("https://cash.app/" + T("cashTag").Text) {
        UseShellExecute = true }); }
      catch (Exception) { T("copyStatus").Text = "Could not open the browser. Copy the tag to use it in Cash App."; }
    };
    w.StateChanged += (_, __) => { Layout(); VisibilityChanged(); };
    w.IsVisibleChanged += (_, __) => VisibilityChanged();
    w.SizeChanged += (_, __) => Layout();
    // Setting closing first makes Visible false, so Idle stops the waveform and Sync detaches
    // Frame before the player is closed.
    w.Closed += (_, __) => { closing = true; Idle(); SystemParameters.StaticPropertyChanged -=
      MotionChanged; pending = false; Sync(); v.Close(); };
    foreach (string n in new [] {"choose", "open", "save", "defaults", "close", "cashCopy", "paypalCopy",
      "cashOpen"}) {
      B(n).MouseEnter += Hover; B(n).MouseLeave += Hover;
    }
    foreach (var b in links) { b.MouseEnter += Hover; b.MouseLeave += Hover; }
    Navigate(0);
  }

  // Motion is clipped to the button instead of animating layout so neighboring controls stay stable.
  static void Hover(object s, MouseEventArgs e) {
    var b = (Button) s; if (!MotionEnabled()) return;
    var m = b.RenderTransform as TranslateTransform;
    if (m == null) { m = new TranslateTransform(); b.RenderTransform = m; }
    // The animation has only a To value, so it starts from the current offset and a quick enter
    // and leave reverses smoothly.
    m.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(b.IsMouseOver ? -1.5 : 0,
      TimeSpan.FromMilliseconds(160)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
  }

  static void Draw() {
    // Pixels per second: with an 800 px track and d = 100, a mark at a = 10 puts the left handle
    // at 80 - 8 = 72.
    double px = bar.ActualWidth / Math.Max(.001, d);
    Canvas.SetLeft(Get<Border>("left"), a * px - 8); Canvas.SetLeft(Get<Border>("right"), b * px - 8);
    UpdateHead();
    var rng = Get<Border>("range"); Canvas.SetLeft(rng, a * px); rng.Width = (b - a) * px;
    T("length").Text = Stamp(b - a) + " selected";
  }

  static void Pause() { if (!playing) return; playing = false; Sync(); v.Pause(); }

  /// <summary>
  /// Cancels any queued drag and clamps the target to the range from 0 to d before it moves the
  /// player.
  /// </summary>
  static void Seek(double x) {
    pending = false;
    p = Math.Max(0, Math.Min(d, x)); v.Position = TimeSpan.FromSeconds(p); Draw();
  }

  static void Play() {
    Flush();
    if (playing) { Pause(); return; }
    // Playback restarts at a when the head is outside the selection or within 1 ms of its end.
    if (p < a || p >= b - .001) Seek(a);
    playing = true; Sync(); v.Play();
  }

  static void Finish() {
    if (!playing) return; Pause();
    // With repeat on, playback loops back to a; otherwise the head stays parked on b.
    if (repeat) { Seek(a); Play(); } else Seek(b);
  }

  static void Mark(bool first, double x) {
    Pause();
    // The marks stay at least 0.05 s apart, or d apart for shorter media. For example, with b =
    // 20, dragging the start to 25 gives a = 19.95.
    double gap = Math.Min(.05, d);
    if (first) { a = Math.Max(0, Math.Min(b - gap, x)); Seek(a); }
    else { b = Math.Min(d, Math.Max(a + gap, x)); Seek(b); }
  }

  static void Move(MouseEventArgs e) {
    // Converts the pointer x into seconds; while the mouse is captured this can fall outside the
    // range from 0 to d, and Seek and Mark clamp it.
    Queue(e.GetPosition(bar).X / bar.ActualWidth * d);
  }

  static void Load(string path) {
    if (busy || !File.Exists(path)) return;
    pending = false; Pause(); Sync(); Navigate(0); Get<Border>("screen").Focus(); v.Close();
    // With d at 0 the timeline and export stay disabled until MediaOpened supplies the duration.
    src = path; p = b = a = d = 0; Draw();
    Get<StackPanel>("timeline").IsEnabled = B("save").IsEnabled = false;
    T("file").Text = Path.GetFileName(path); T("error").Text = "";
    EditorState(true);
    v.Source = new Uri(path); v.Play(); v.Pause();
  }

  /// <summary>
  /// busy blocks closing, dropping, loading and editor keys until the export ends, and the finally
  /// block always clears it.
  /// </summary>
  static async void Save() {
    Pause(); string dst;
    var s = new Microsoft.Win32.SaveFileDialog {
      Filter = "MP4 video|*.mp4",
      FileName = Path.GetFileNameWithoutExtension(src) + " - trimmed.mp4" };
    if (s.ShowDialog(w) != true) return; dst = s.FileName;
    if (string.Equals(dst, src, StringComparison.OrdinalIgnoreCase)) {
      System.Windows.MessageBox.Show("Choose a different name to keep your original."); return;
    }
    // The temporary file uses a new GUID in the target folder, so the later move or replace stays
    // in the same directory.
    string temp = Path.Combine(Path.GetDirectoryName(dst), Guid.NewGuid() + ".mp4");
    busy = true; w.IsEnabled = false; B("save").Content = "Exporting…";
    try {
      // Export needs an existing file to open as a StorageFile, so an empty one is created first.
      File.Create(temp).Dispose();
      await Export(src, temp, a, b);
      // File.Replace swaps the new file over an existing target with no backup; otherwise the
      // temporary file is renamed.
      if (File.Exists(dst)) File.Replace(temp, dst, null); else File.Move(temp, dst);
      T("file").Text = "Saved  ·  " + Path.GetFileName(dst);
    } catch (Exception e) {
      System.Windows.MessageBox.Show("Could not export this clip. " + e.Message);
    } finally { busy = false; w.IsEnabled = true; B("save").Content = "Export MP4"; try { File.Delete(temp); } catch { } }
  }

  [STAThread]
  static void Main() {
    w = (Window) System.Windows.Markup.XamlReader.Load(typeof(App).Assembly.GetManifestResourceStream("ui"));
    // Both the title bar and the taskbar reveal XAML-only WPF windows' default executable icons.
    // Supplying the icon source directly also gives WPF a proper 32-pixel taskbar representation.
    using (var iconStream = typeof(App).Assembly.GetManifestResourceStream("icon")) {
      var icon = new IconBitmapDecoder(iconStream, BitmapCreateOptions.PreservePixelFormat,
        BitmapCacheOption.OnLoad).Frames; w.Icon = icon[icon.Count - 1]; }
    v = Get<MediaElement>("video"); bar = Get<Canvas>("track"); Setup();
    // Closing is refused while an export is running.
    w.Closing += (s, e) => e.Cancel = busy;
    B("choose").Click += (_, __) => B("open").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    B("open").Click += (_, __) => {
      var o = new Microsoft.Win32.OpenFileDialog { Filter = "Video|*.mp4;*.mov;*.m4v;*.wmv;*.avi;*.mkv|All files|*.*" };
      if (o.ShowDialog(w) == true) Load(o.FileName);
    };
    v.MediaOpened += (_, __) => {
      if (!v.NaturalDuration.HasTimeSpan) return;
      // A newly opened file starts with the whole clip selected and the head at 0.
      d = b = v.NaturalDuration.TimeSpan.TotalSeconds; a = 0; Seek(0);
      Get<StackPanel>("timeline").IsEnabled = d > 0; B("save").IsEnabled = d > 0 && view == 0;
      if (view == 0) Get<Border>("screen").Focus();
    };
    v.MediaFailed += (_, __) => {
      playing = false; pending = false; Sync(); d = 0;
      EditorState(false);
      T("error").Text = "Cannot play this file. Try an H.264 MP4.";
      Get<StackPanel>("timeline").IsEnabled = B("save").IsEnabled = false;
    };
    v.MediaEnded += (_, __) => Finish();
    B("save").Click += (_, __) => Save();
    Get<Border>("screen").MouseLeftButtonDown += (_, __) => { if (d > 0) { Get<Border>("screen").Focus(); Play(); } };
    bar.SizeChanged += (_, __) => {
      var m = Get<Canvas>("ticks"); m.Children.Clear();
      // Draws 79 ticks at equal spacing, with every eighth one taller.
      for (int n = 1; n < 80; n++) {
        var t = new Border { Width = 1, Height = n % 8 == 0 ? 28 : 10, Background = Brushes.White, Opacity = .28 };
        Canvas.SetLeft(t, n * bar.ActualWidth / 80); Canvas.SetTop(t, 32 - t.Height / 2); m.Children.Add(t);
      }
      Draw();
    };
    bar.MouseLeftButtonDown += (s, e) => {
      Get<Border>("screen").Focus();
      // The drag mode depends on which handle, if any, is under the pointer when the button is
      // pressed.
      Pause(); drag = Get<Border>("left").IsMouseOver ? "left" : Get<Border>("right").IsMouseOver ? "right" : "seek";
      bar.CaptureMouse(); Move(e);
    };
    bar.MouseMove += (s, e) => { if (bar.IsMouseCaptured) Move(e); };
    // Releasing the button applies the final position at once instead of waiting for the next
    // frame.
    bar.MouseLeftButtonUp += (s, e) => { if (!bar.IsMouseCaptured) return; Move(e); Flush(); bar.ReleaseMouseCapture(); };
    bar.LostMouseCapture += (_, __) => { Flush(); Sync(); };
    w.PreviewKeyDown += (s, e) => {
      if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control && !busy) {
        B("choose").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        e.Handled = true; return; }
      if (e.Key == Key.Escape && view != 0) { Navigate(0); e.Handled = true; return; }
      if (d <= 0 || busy || view != 0) return;
      // Space must keep controlling a focused settings button for keyboard and accessibility users.
      if (e.Key == Key.Space && Keyboard.FocusedElement is Button) return;
      Flush();
      switch (e.Key) {
        case Key.Space: if (!e.IsRepeat) Play(); break;
        case Key.Left: case Key.Right: Pause();
          // Arrow keys step 0.05 s, or 1 s with Shift held.
          Seek(p + (e.Key == Key.Left ? -1 : 1) * (Keyboard.Modifiers == ModifierKeys.Shift ? 1 : .05)); break;
        case Key.M: v.IsMuted = !v.IsMuted; break;
        case Key.L: repeat = !repeat; break;
        // Resets the selection to the whole clip and moves the head to the start.
        case Key.R: Pause(); a = 0; b = d; Seek(0); break;
        default: return;
      }
      e.Handled = true;
    };
    w.ContentRendered += (_, __) => {
      var args = Environment.GetCommandLineArgs();
      // A path given as the first command-line argument opens at once.
      if (args.Length > 1) Load(Path.GetFullPath(args[1]));
      else { Enter(Get<StackPanel>("empty")); Logo(); Idle(); }
    };
    new Application().Run(w);
  }
}
