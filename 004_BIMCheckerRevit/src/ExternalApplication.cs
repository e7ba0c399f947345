using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using BIMChecker.Revit.UI;
using BIMChecker.Revit.Commands;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;

namespace BIMChecker.Revit;

/// <summary>
/// Revit 실행 시 리본에 BIMChecker 버튼을 추가한다.
/// </summary>
public class ExternalApplication : IExternalApplication
{
    private const string RibbonTab = "Brireren";
    private const string RibbonPanelName = "Garnevia";
    private const string PanelBimChecker = "법규검토";
    // 다른 Brireren 애드인(garnevia dashboard, 내역서)과 같은 탭을 쓰지만 그 애드인에 의존하지 않는다

    /// <summary>DLL 경로</summary>
    public static string AddInPath =>
        System.Reflection.Assembly.GetExecutingAssembly().Location;

    public Result OnStartup(UIControlledApplication application)
    {
        Log.Info("애드인 시작: " + AddInPath + " / "
                 + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

        try
        {
            // This must run on the thread that calls OnStartup, because AssertAccess accepts only
            // the thread recorded here.
            RevitThreadGuard.Initialize();
            Licensing.LicenseManager.Start();
            application.ControlledApplication.DocumentChanged += DocumentChanged;
            application.ControlledApplication.DocumentOpened  += DocumentOpened;
            application.ControlledApplication.DocumentClosed  += DocumentClosed;

            // A failed pane registration is logged and startup goes on, so the ribbon buttons are
            // still added.
            try
            {
                RevitEventRunner.Instance.Initialize();
                RegisterResultsPane(application);
                Log.Info("검토 결과 패널 등록 완료");
            }
            catch (Exception ex) { Log.Error("RegisterDockablePane", ex); }

            // 기존 Brireren 탭(다른 Brireren 애드인이 이미 만들었으면 그 탭에 그대로 붙는다)
            // 이미 있으면 CreateRibbonTab 이 예외를 던지므로 조회 후에만 만든다
            bool hasTab = Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(
                t => t.Id == RibbonTab || t.Title == RibbonTab);
            // Tab lookup matches on Id or Title and can still miss, so a duplicate-name
            // ArgumentException is swallowed below.
            if (!hasTab)
            {
                try { application.CreateRibbonTab(RibbonTab); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }

            // 리본을 늦게 덧붙이지 않고 시작 직후 기존 Brireren 패널에 즉시 넣는다.
            // 애드인 로드 순서에 따라 탭만 생기고 버튼이 빠지던 문제를 방지한다.
            RibbonPanel? garneviaPanel = null;
            try
            {
                // GetRibbonPanels throws ArgumentException when the tab is missing, and that case
                // counts as having no panel.
                garneviaPanel = application.GetRibbonPanels(RibbonTab).FirstOrDefault(p =>
                    string.Equals(p.Name, RibbonPanelName, StringComparison.Ordinal));
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }

            // When another add-in has already created the panel, the buttons are added at once;
            // otherwise they wait for ApplicationInitialized.
            if (garneviaPanel is not null)
            {
                AddButtons(garneviaPanel);
            }
            else
            {
                // 낯선 패널 구현 호환에 대비한 안전망: Revit 리본 초기화가 끝나면
                // 같은 패널을 다시 찾아 보이게 붙인다. 이미 붙었으면 건너뛴다.
                application.ControlledApplication.ApplicationInitialized +=
                    (sender, _) =>
                    {
                        try
                        {
                            // The flag is checked here as well as inside AddButtons so the panel
                            // lookup and creation are skipped once buttons exist.
                            if (_buttonsAdded) return;
                            var app = new UIApplication((Autodesk.Revit.ApplicationServices.Application)sender!);
                            RibbonPanel? p = null;
                            try
                            {
                                p = app.GetRibbonPanels(RibbonTab).FirstOrDefault(x =>
                                    string.Equals(x.Name, RibbonPanelName, StringComparison.Ordinal));
                            }
                            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                            // With no existing panel the tab is created again and the
                            // ArgumentException is swallowed, because the tab may already exist.
                            if (p is null)
                            {
                                try { app.CreateRibbonTab(RibbonTab); }
                                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                                // This can throw if a panel with this name appears between the
                                // lookup and this call; the outer catch only logs it.
                                p = app.CreateRibbonPanel(RibbonTab, RibbonPanelName);
                            }
                            AddButtons(p);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("ApplicationInitialized", ex);
                        }
                    };
                // This is logged once at startup; the handler it refers to runs later.
                Log.Info("Garnevia 패널이 아직 없어 ApplicationInitialized 에서 버튼을 추가합니다");
            }

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("OnStartup", ex);
            ShowStartupError(ex);

            // Returning Failed after logging and showing the message tells Revit that this add-in
            // did not start.
            return Result.Failed;
        }
    }

    // The pane and the message window are WPF. They stand in methods of their own so that
    // OnStartup itself compiles and runs up to them where WPF cannot be loaded.
    private static void RegisterResultsPane(UIControlledApplication application)
        => application.RegisterDockablePane(ResultsPane.PaneId, "Garnevia 법규 검토", new ResultsPane());

    private static void ShowStartupError(Exception ex)
        => MessageWindow.Show("JalmeVik", "리본 초기화 실패", ex.Message, "C");

    /// <summary>
    /// The instance flag keeps the two paths, immediate and deferred, from adding the buttons
    /// twice.
    /// </summary>
    private bool _buttonsAdded;

    /// <summary>
    /// <c>Garnevia</c> 리본 패널에 <c>법규검토</c> 순 버튼을 추가한다 (한 번만).
    /// </summary>
    private void AddButtons(RibbonPanel panel)
    {
        // The flag is set only after all buttons are added, so a failed attempt can be retried.
        if (_buttonsAdded) return;

        try
        {
            // 모든 버튼이 공유하는 컨텍스트 도움말
            var help = new ContextualHelp(ContextualHelpType.Url, "https://help.example");

            var pbCheck = new PushButtonData(
                "GarneviaBimCheck",
                "법규\n검토",
                AddInPath,
                "BIMChecker.Revit.Commands.RunCheckCommand");

            pbCheck.LargeImage = CreateTextLogo("C", 32);
            pbCheck.ToolTip =
                "현재 모델을 규칙 패키지와 비교해 법규 적합 여부를 검토합니다.";
            pbCheck.LongDescription =
                "규칙 패키지(법령·NFTC·조례·LH 지침)를 기준일에 맞춰 로드하고, "
                + "추출 모델과 비교해 Pass / Fail / Warning / NoData / Manual 로 "
                + "판정합니다.";
            pbCheck.SetContextualHelp(help);

            var pbSettings = new PushButtonData(
                "GarneviaBimSettings",
                "법규\n설정",
                AddInPath,
                "BIMChecker.Revit.Commands.SettingsCommand");

            pbSettings.LargeImage = CreateTextLogo("S", 32);
            pbSettings.ToolTip =
                "규칙 패키지, 프로젝트 조건(용도·지자체·내화·스프링클러), 매핑 프로필을 설정합니다.";
            pbSettings.SetContextualHelp(help);

            // The settings window sends the user here to apply and run a reviewed package.
            var pbPackage = new PushButtonData(
                "GarneviaBimReviewedPackage",
                "검수\n패키지",
                AddInPath,
                "BIMChecker.Revit.Commands.ApplyReviewedPackageCommand");

            pbPackage.LargeImage = CreateTextLogo("P", 32);
            pbPackage.ToolTip =
                "검수 패키지를 확인하고 적용해 현재 모델을 검토합니다.";
            pbPackage.SetContextualHelp(help);

            // 기존 패널의 마지막 아이템 뒤에 구분선을 넣어 분리한다
            if (panel.GetItems().Count > 0) panel.AddSeparator();
            // Settings is added before Check, so it appears first in the panel.
            panel.AddItem(pbSettings);
            panel.AddItem(pbCheck);
            panel.AddItem(pbPackage);

            _buttonsAdded = true;
            // Subtracting 3 leaves the count of items before these buttons; the separator is
            // counted as one of them.
            Log.Info("리본 초기화 완료 (탭 Brireren / 패널 Garnevia, 기존 항목 "
                     + (panel.GetItems().Count - 3) + "개 뒤)");
        }
        catch (Exception ex)
        {
            Log.Error("AddButtons", ex);
            MessageWindow.Show(
                "JalmeVik", "리본 버튼 추가 실패", ex.Message, "C");
        }
    }

    private static void DocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        // The cache is invalidated before the try, so a failure in the freshness update below
        // never leaves a stale snapshot.
        Extractor.RevitSnapshotCache.Invalidate(e);
        try
        {
            // Any exception while marking the pane is logged and not rethrown, so an edit in Revit
            // is never interrupted by it.
            MarkResultsStale(e.GetDocument());
        }
        catch (Exception ex) { Log.Error("Result freshness", ex); }
    }

    // The pane is WPF: marking it stands in a method of its own, so the cache above is invalidated
    // where WPF cannot be loaded.
    private static void MarkResultsStale(Document doc)
        => UI.ResultsPane.Instance?.MarkDocumentChanged(Extractor.DocumentIdentity.For(doc));

    private static void DocumentOpened(object? sender, DocumentOpenedEventArgs e)
        => Extractor.RevitSnapshotCache.Invalidate();

    private static void DocumentClosed(object? sender, DocumentClosedEventArgs e)
        => Extractor.RevitSnapshotCache.Invalidate();

    /// <summary>
    /// The handlers are removed before the final invalidation, so no event can fill the cache again
    /// after it is cleared.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        application.ControlledApplication.DocumentChanged -= DocumentChanged;
        application.ControlledApplication.DocumentOpened  -= DocumentOpened;
        application.ControlledApplication.DocumentClosed  -= DocumentClosed;
        Extractor.RevitSnapshotCache.Invalidate();
        Licensing.LicenseManager.Stop();
        return Result.Succeeded;
    }

    /// <summary>
    /// 리본 버튼용 글자 로고(size×size, 굵은 파란 글씨, 가운데 정렬)를 그린다.
    /// </summary>
    internal static Imaging.BitmapSource CreateTextLogo(string text, double size = 32)
    {
        Media.Geometry glyphs = new Media.FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            new Media.Typeface(
                new Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Bold,
                System.Windows.FontStretches.Normal),
            size,
            Media.Brushes.Black,
            1.0).BuildGeometry(new System.Windows.Point(0, 0));

        System.Windows.Rect bounds = glyphs.Bounds;
        double maxHeight = size * 0.72;
        // Width may shrink the glyph to fill the full size, but height is capped at 72% of it, so
        // a wide letter and a tall letter end up with different margins.
        double scale = Math.Min(size / bounds.Width, maxHeight / bounds.Height);

        var transform = new Media.TransformGroup();
        transform.Children.Add(new Media.ScaleTransform(scale, scale));
        // Scale first, then shift the scaled bounds so their origin lands at zero and the glyph is
        // centred in a size×size square.
        transform.Children.Add(new Media.TranslateTransform(
            -bounds.X * scale + (size - bounds.Width * scale) / 2,
            -bounds.Y * scale + (size - bounds.Height * scale) / 2));

        var drawing = new Media.GeometryDrawing
        {
            Geometry = glyphs,
            Brush = new Media.SolidColorBrush(Media.Color.FromRgb(58, 118, 196)),
            Pen = null
        };
        var group = new Media.DrawingGroup { Transform = transform };
        group.Children.Add(drawing);

        var visual = new Media.DrawingVisual();
        using (Media.DrawingContext context = visual.RenderOpen())
        {
            context.DrawDrawing(group);
        }

        var bitmap = new Imaging.RenderTargetBitmap(
            (int)size, (int)size, 96, 96, Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // A frozen bitmap is read-only and can be used from threads other than the one that drew
        // it.
        bitmap.Freeze();
        return bitmap;
    }
}

/// <summary>
/// 안전장치. 진단 로그를 파일로 남겨, 버튼이 보이지 않더라도
/// 원인을 사용자에게서 받아볼 수 있게 한다.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();
    public static string Path { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Brireren", "bimchecker_log.txt");

    private static void Write(string level, string msg)
    {
        try
        {
            // The lock makes appends from several threads happen one at a time, so log lines do
            // not interleave.
            lock (Gate)
            {
                // The folder is created on every write, so deleting it while Revit runs does not
                // stop logging.
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(Path)!);
                System.IO.File.AppendAllText(Path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}{Environment.NewLine}",
                    System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // 로그 실패가 본 기능을 막으면 안 된다
        }
    }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    /// <summary>
    /// The exception is formatted with its ToString output, which includes the stack trace; a null
    /// exception adds nothing after the colon.
    /// </summary>
    public static void Error(string where, Exception? ex) => Write("ERROR", where + ": " + ex);
}

internal static class RevitThreadGuard
{
    private static int _thread;

    internal static void Initialize() => _thread = Environment.CurrentManagedThreadId;

    internal static void AssertAccess()
    {
        // A zero value means Initialize has not run yet, and then every call is rejected.
        if (_thread == 0 || Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException(
                "Revit 객체는 Revit API 스레드에서만 읽을 수 있습니다. 백그라운드 계산에는 추출된 스냅샷을 사용하세요.");
    }
}
