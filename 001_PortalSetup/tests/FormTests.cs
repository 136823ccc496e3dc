/*
 * Runs SetupForm on a real Windows Forms message loop. Each test shows the window and waits for it
 * to write a new result file into the per-user SetupResults folder. It may then drive the window's
 * controls, and finally checks the visible message, the copy summary, the exit code and the saved
 * JSON. The file found is read and then deleted, so later tests start from the same folder
 * contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PortalSetup;
using Xunit;

// The windows of one test class run one after another, never side by side.
public class FormTests
{
    const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-1001";
    /// <summary>
    /// The folder the form is expected to write its result file into.
    /// </summary>
    static readonly string Results = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelravanPortal", "SetupResults");

    /// <summary>
    /// Searches depth-first and returns the first control of type T whose Text equals text exactly,
    /// or null when none matches.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && t.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c != null);

    // Shows the window until it has written its result file, then runs then on the shown window;
    // returns that file's text.
    static string ShowUntilSaved(SetupForm form, Action then = null)
    {
        // Files already present are ignored, so an older result is never taken for this run's.
        var before = Directory.Exists(Results) ? Directory.GetFiles(Results) : new string[0];
        string saved = null; Exception failed = null; var started = DateTime.UtcNow;
        // A Windows Forms timer ticks on the UI thread, so both polling and then run on the thread
        // that owns the form.
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate
        {
            saved = Directory.Exists(Results) ? Directory.GetFiles(Results).Except(before).FirstOrDefault() : null;
            // Polls every 100 ms for up to 60 s. After that the form closes with saved still null,
            // and Assert.NotNull fails.
            if (saved == null && DateTime.UtcNow - started < TimeSpan.FromSeconds(60)) return;
            timer.Stop();
            // An exception from then is caught here and rethrown once Application.Run returns, so
            // the window still closes and the loop ends.
            try { if (saved != null) then?.Invoke(); } catch (Exception e) { failed = e; }
            form.Close();
        };
        // Polling starts only once the window has first been shown.
        form.Shown += delegate { timer.Start(); };
        Application.Run(form);
        if (failed != null) throw new Exception("on the shown window", failed);
        Assert.NotNull(saved);
        var text = File.ReadAllText(saved); File.Delete(saved);
        return text;
    }

    [Fact]
    public void CheckShowsThePlanAndSavesTheResult()
    {
        var form = new SetupForm(Sid, false, false);
        var saved = ShowUntilSaved(form);
        // Engine.Platform stops the inspection on this machine's OS build.
        Assert.StartsWith("檢查停止：階段=PLATFORM；", form.VisibleMessageForTest);
        // This check is expected to end with exit code 2.
        Assert.Equal(2, form.ResultExitCode);
        var json = (System.Collections.Generic.Dictionary<string, object>)Engine.Json.DeserializeObject(saved);
        Assert.Equal(("CheckOnly", "RENDER_RESULT"), ((string)json["phase"], (string)json["checkStage"]));
        Assert.Contains("Host 6.16.4", (string)json["summary"]);
        // Two browser rows are saved, one per BrowserCheck.Browsers entry, even though the check
        // stopped early.
        Assert.Equal(2, ((System.Collections.ICollection)json["browsers"]).Count);
    }

    [Fact]
    public void StartupErrorReachesTheWindowAndItsSummary()
    {
        // The relay carries the stage and the exception. The exception message is shown word for
        // word, and the summary marks the MSI start as UNKNOWN.
        var relay = ElevationRelay.Failure(Sid, "ELEVATED_STARTUP", Application.ExecutablePath, new InvalidOperationException("不支援的參數，尚未安裝。"), null);
        var form = new SetupForm(Sid, false, false, null, relay);
        Assert.Contains("\"phase\":\"StartupFailure\"", ShowUntilSaved(form));
        Assert.Contains("階段=ELEVATED_STARTUP", form.CopySummaryForTest);
        Assert.Contains("MSI是否啟動=UNKNOWN", form.CopySummaryForTest);
        Assert.Equal("不支援的參數，尚未安裝。", form.VisibleMessageForTest);
    }

    [Fact]
    public void CopySummaryAndDetailsToggle()
    {
        var form = new SetupForm(Sid, false, false, null, ElevationRelay.Failure(Sid, "CHILD_WAIT_TIMEOUT", null, new TimeoutException("逾時"), null));
        ShowUntilSaved(form, () =>
        {
            var toggle = Find<Button>(form, "詳細資訊 ▾");
            // The details panel is the only Panel in the first top-level control that holds a
            // TextBox. Single throws if the layout yields none or several.
            var details = form.Controls[0].Controls.OfType<Panel>().Single(p => p.Controls.OfType<TextBox>().Any());
            // A failure opens the details; the toggle closes and opens them again.
            Assert.True(details.Visible);
            toggle.PerformClick();
            Assert.Equal(("詳細資訊 ▾", false), (toggle.Text, details.Visible));
            toggle.PerformClick();
            Assert.Equal(("詳細資訊 ▴", true), (toggle.Text, details.Visible));
            // The copy confirmation is a modal box; a timer closes it.
            var close = new Timer { Interval = 200 };
            // Closes every open form other than the setup window, which here is the copy
            // confirmation box.
            close.Tick += delegate { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) { close.Stop(); box.Close(); } };
            close.Start();
            Find<Button>(form, "複製錯誤摘要").PerformClick();
            // The clipboard must then hold exactly the copy summary.
            Assert.Equal(form.CopySummaryForTest, Clipboard.GetText());
        });
        Assert.Contains("階段=CHILD_WAIT_TIMEOUT", form.CopySummaryForTest);
    }
}
