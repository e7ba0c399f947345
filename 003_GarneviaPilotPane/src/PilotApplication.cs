/*
 * Registers a dockable question pane in Revit, adds a ribbon button that shows it, and keeps the
 * pane bound to the document of the active view. The pane serializes each question as JSON and
 * writes it to an external command-line agent's standard input. The JSON carries the document
 * title and path, an optional attached file and at most the last 8000 transcript characters, and
 * the pane appends the JSON answer the agent prints. Questions that DraftPaste.IsRequest accepts
 * go to DraftPaste.Run instead and report a pasted element count. A non-null pending token marks a
 * request in flight: the send button then acts as stop, and switching documents cancels it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace Garnevia.PilotPane
{
    public sealed class PilotApplication : IExternalApplication
    {
        /// <summary>
        /// Fixed id shared by the registration in OnStartup and the lookup in OpenQuery.Execute, so
        /// both refer to the same pane.
        /// </summary>
        internal static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("fe149b67-b87f-4653-accf-fc2dec1ad5ec"));
        private DraftPaste paste;
        private DraftSelection draftSelection;
        private DraftSelection draftLookup;
        /// <summary>
        /// Static so the command and the event handlers reach the single pane; it is null before
        /// startup and after shutdown, hence the null-conditional calls.
        /// </summary>
        internal static QueryPane Pane { get; private set; }

        public Result OnStartup(UIControlledApplication app)
        {
            draftSelection = new DraftSelection(false);
            draftLookup = new DraftSelection(true);
            paste = new DraftPaste();
            Pane = new QueryPane(paste);
            app.RegisterDockablePane(PaneId, "AI Pilot", Pane);
            // Creating a tab that already exists throws ArgumentException, so the exception is
            // swallowed and the existing tab is reused.
            try { app.CreateRibbonTab("Brireren"); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            // Reuses a panel with this name on the tab, or creates one.
            var panel = app.GetRibbonPanels("Brireren").FirstOrDefault(item => item.Name == "Garnevia") ?? app.CreateRibbonPanel("Brireren", "Garnevia");
            // The button runs OpenQuery, found by its full type name in this assembly's file.
            var button = new PushButtonData("GarneviaPilotQuestion", "AI\nPilot", System.Reflection.Assembly.GetExecutingAssembly().Location, typeof(OpenQuery).FullName)
            {
                Image = LoadIcon(16),
                LargeImage = LoadIcon(32),
            };
            panel.AddItem(button);
            // View activation drives which document the pane shows; closing the bound document
            // clears it.
            app.ViewActivated += OnView;
            app.ControlledApplication.DocumentClosing += OnClosing;
            return Result.Succeeded;
        }

        private static BitmapSource LoadIcon(int size)
        {
            string name = $"pilot-ribbon-{size}.png";
            // The resource name must match exactly; a missing icon throws and fails startup.
            using var stream = typeof(PilotApplication).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing ribbon icon " + name);
            // OnLoad caches the pixels so the stream can be disposed when the method returns.
            var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // Freezing makes the bitmap immutable so Revit can use it from any thread.
            frame.Freeze();
            return frame;
        }

        private static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            // Clears the pane only when the closing document is the bound one, compared by
            // DocumentKey.
            if (Pane?.Matches(e.Document) == true) Pane.SetDocument(null);
        }

        private static void OnView(object sender, ViewActivatedEventArgs e)
        {
            // A view with no document yields null, which clears the pane.
            Pane?.SetDocument(e.CurrentActiveView?.Document);
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            paste?.Dispose();
            draftSelection?.Dispose();
            draftLookup?.Dispose();
            // Handlers are removed with the same static methods added in OnStartup.
            app.ViewActivated -= OnView;
            app.ControlledApplication.DocumentClosing -= OnClosing;
            Pane?.SetDocument(null);
            Pane = null;
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Read-only mode because the command only binds and shows the pane and changes no model data.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class OpenQuery : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Binds before showing, so the pane reflects the active document even if no
            // ViewActivated event has fired yet.
            PilotApplication.Pane?.SetDocument(data.Application.ActiveUIDocument?.Document);
            data.Application.GetDockablePane(PilotApplication.PaneId).Show();
            return Result.Succeeded;
        }
    }

    public partial class QueryPane : Page, IDockablePaneProvider
    {
        private string title = "";
        private string path = "";
        /// <summary>
        /// An empty documentKey means no document; an empty attachment means no file.
        /// </summary>
        private string documentKey = "", attachment = "";
        /// <summary>
        /// Non-null only while a request runs; OnSend clears it in its finally block.
        /// </summary>
        private CancellationTokenSource pending;
        private readonly DraftPaste paste;
        /// <summary>
        /// True between IME composition start and committed text, so Enter that confirms a
        /// composition does not send; the handlers pass true to see events the TextBox already
        /// handled.
        /// </summary>
        private bool composing;

        internal QueryPane(DraftPaste paste)
        {
            this.paste = paste;
            InitializeComponent();
            Question.AddHandler(TextCompositionManager.PreviewTextInputStartEvent, new TextCompositionEventHandler((_, _) => composing = true), true);
            Question.AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler((_, _) => composing = false), true);
            Question.LostKeyboardFocus += (_, _) => composing = false;
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState { DockPosition = Autodesk.Revit.UI.DockPosition.Right };
            // Hidden until the ribbon button shows it.
            data.VisibleByDefault = false;
        }

        internal bool Matches(Document doc) => documentKey == DraftPaste.DocumentKey(doc);

        internal void SetDocument(Document doc)
        {
            string key = doc == null ? "" : DraftPaste.DocumentKey(doc);
            // The same key returns early, so switching views within one model keeps the transcript
            // and any running request.
            if (documentKey == key) return;
            // A new document cancels the running request before the UI is reset.
            pending?.Cancel();
            documentKey = key;
            title = doc?.Title ?? "";
            path = doc?.PathName ?? "";
            DocumentTitle.Text = title.Length > 0 ? title : "Revit 문서를 여세요.";
            Transcript.Clear();
            Question.Clear();
            SetAttachment("");
            Status.Text = "";
        }

        private void SetAttachment(string file)
        {
            attachment = file;
            FileName.Text = Path.GetFileName(file);
            Attach.Content = file.Length == 0 ? "+" : "−";
            string tip = file.Length == 0 ? "파일 첨부" : "첨부 제거";
            Attach.ToolTip = tip;
            AutomationProperties.SetName(Attach, tip);
        }

        private void ShowStopIcon(bool busy)
        {
            PlaneIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            StopIcon.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            string tip = busy ? "중지" : "보내기";
            Send.ToolTip = tip;
            AutomationProperties.SetName(Send, tip);
        }

        private async void OnAttach(object sender, RoutedEventArgs e)
        {
            // With a file attached, the button removes it instead of opening a dialog.
            if (attachment.Length > 0) { SetAttachment(""); return; }
            // Captured so a document switch during the await below stops the dialog from opening.
            string current = documentKey;
            Send.IsEnabled = Attach.IsEnabled = false;
            try
            {
                // Runs the agent executable beside the CLI with --ensure-paid; a non-zero exit or
                // a changed document ends silently, and a missing CLI surfaces as the status
                // message.
                var install = Path.Combine(Path.GetDirectoryName(Cli())!, "GarneviaPilotAgent.exe"); using var account = Process.Start(new ProcessStartInfo(install, "--ensure-paid") { UseShellExecute = false }) ?? throw new IOException("Pilot을 실행할 수 없습니다."); await account.WaitForExitAsync(); if (account.ExitCode != 0 || current != documentKey) return;
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "참고 자료 (*.pdf;*.csv;*.xlsx;*.txt)|*.pdf;*.csv;*.xlsx;*.txt" };
                if (dialog.ShowDialog() == true) SetAttachment(dialog.FileName);
            }
            catch (Exception ex) { Status.Text = ex.Message; }
            finally { Send.IsEnabled = Attach.IsEnabled = true; }
        }

        /// <summary>
        /// Prefers the CLI next to this assembly, then InstallDir from the current user's registry
        /// key, and otherwise throws.
        /// </summary>
        private static string Cli()
        {
            string local = Path.Combine(Path.GetDirectoryName(typeof(QueryPane).Assembly.Location)!, "GarneviaPilotAgentCli.exe");
            if (File.Exists(local)) return local;
            string? install = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Brireren\GarneviaPilotAgent", "InstallDir", null) as string;
            string? installedCli = install == null ? null : Path.Combine(install, "GarneviaPilotAgentCli.exe");
            if (installedCli != null && File.Exists(installedCli)) return installedCli;
            throw new FileNotFoundException("Garnevia Pilot 통합 설치 파일을 실행하세요.");
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Plain Enter or Ctrl+Enter sends; Shift+Enter and other modifiers fall through to the
            // TextBox.
            bool enter = !composing && e.Key == Key.Return && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Control;
            // Marked handled so no newline is inserted; auto-repeat and in-flight requests are
            // ignored, so holding Enter cannot trigger stop.
            if (enter) { e.Handled = true; if (!e.IsRepeat && pending == null) OnSend(sender, e); }
        }

        private async void OnSend(object sender, RoutedEventArgs e)
        {
            // A second press while a request runs acts as stop.
            if (pending != null) { pending.Cancel(); return; }
            if (!Send.IsEnabled || string.IsNullOrWhiteSpace(Question.Text) || title.Length == 0) return;
            string question = Question.Text.Trim();
            string before = Transcript.Text;
            // Context example: a 10000-character transcript sends only its last 8000 characters
            // via before[^8000..].
            string payload = JsonSerializer.Serialize(new
            {
                question,
                documentTitle = title,
                documentPath = path,
                attachmentPath = attachment,
                context = before.Length <= 8000 ? before : before[^8000..],
            });
            using var cancel = new CancellationTokenSource();
            // Send stays enabled so it can serve as the stop button.
            pending = cancel; Attach.IsEnabled = Question.IsEnabled = false; ShowStopIcon(true);
            Status.Text = "답변을 기다리는 중…";
            try
            {
                // Paste requests skip the agent entirely.
                if (DraftPaste.IsRequest(question) && documentKey.Length != 0)
                {
                    Status.Text = "Draft 선택 요소를 가져오는 중…";
                    int count = await paste.Run(documentKey, cancel.Token);
                    Transcript.AppendText((before.Length > 0 ? "\n\n" : "") + "나  " + question + "\n\n" + "Draft 요소 " + count + "개를 원래 좌표에 붙여넣었습니다.");
                    Transcript.ScrollToEnd();
                    Question.Clear();
                    Status.Text = "";
                    return;
                }
                // UTF8Encoding(false) writes no byte-order mark, so the agent's input starts
                // directly with the JSON.
                var info = new ProcessStartInfo(Cli()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                // Passes Revit's own process id to the agent.
                info.ArgumentList.Add("--revit-query"); info.ArgumentList.Add("--pid"); info.ArgumentList.Add(Environment.ProcessId.ToString());
                using var process = Process.Start(info) ?? throw new IOException("Pilot 실행에 실패했습니다.");
                // Cancelling kills the agent's whole process tree; exceptions from an already
                // exited process are ignored.
                using var registration = cancel.Token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (Win32Exception) { } });
                // Both output streams start reading before input is written, so a full pipe buffer
                // cannot block the agent.
                var output = process.StandardOutput.ReadToEndAsync(); var errors = process.StandardError.ReadToEndAsync();
                // Closing standard input tells the agent the payload is complete.
                await process.StandardInput.WriteAsync(payload); process.StandardInput.Close(); await process.WaitForExitAsync(cancel.Token);
                // Rechecks cancellation so output from a killed agent is never parsed as an
                // answer.
                string raw = await output; await errors; cancel.Token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(raw)) throw new IOException("Pilot 응답을 읽지 못했습니다. 통합 설치 버전을 확인하세요.");
                using var json = JsonDocument.Parse(raw); var root = json.RootElement;
                // An error property in the reply becomes the status message.
                if (root.TryGetProperty("error", out var failure)) throw new IOException(failure.GetString());
                string provider = root.GetProperty("provider").GetString();
                string model = root.GetProperty("model").GetString();
                // Example: provider "a" and model "b" display as "a · b"; an empty model leaves
                // just the provider.
                if (model?.Length > 0) provider += " · " + model;
                Transcript.AppendText((before.Length > 0 ? "\n\n" : "") + "나  " + question + "\n\n" + provider + "\n" + root.GetProperty("answer").GetString());
                Transcript.ScrollToEnd(); Question.Clear(); SetAttachment(""); Status.Text = "";
            }
            catch (Exception) when (cancel.IsCancellationRequested) { Status.Text = "요청을 중지했습니다."; }
            catch (Exception ex) { Status.Text = ex.Message; }
            finally { pending = null; Send.IsEnabled = Attach.IsEnabled = Question.IsEnabled = true; ShowStopIcon(false); Question.Focus(); }
        }
    }
}
