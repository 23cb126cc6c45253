using QUADETIX.Core;

namespace QUADETIX.Tray;

/// <summary>
/// Shows the progress of a long-running step, and its outcome. A tray-only application
/// has no console at all, so without this window there would be no way for a tester to
/// see why an install did nothing. Progress also keeps them out of a silent process that
/// could be mistaken for a hung one.
/// </summary>
public sealed class ProgressWindow : Form
{
    private readonly Label _headline;
    private readonly Label _detail;
    private readonly ProgressBar _bar;
    private readonly Button _close;

    public ProgressWindow(string title)
    {
        Theme.ApplyTo(this);
        Text = title;
        // TopMost keeps the window above the simulator and other windows while the tester waits.
        TopMost = true;
        ControlBox = false;   // no close button until the work is actually finished

        TableLayoutPanel stack = Theme.Stack();
        Label header = Theme.Wrapped(AppInfo.AppName, Theme.Green, 15f, FontStyle.Bold);
        header.Margin = new Padding(0, 0, 0, 12);
        _headline = Theme.Wrapped("Working...", Theme.Text, 10f);
        _headline.Margin = new Padding(0, 0, 0, 6);
        _bar = new ProgressBar { Width = Theme.WrapWidth, Height = 16, Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 0, 0, 10), Tag = Theme.WrapWidth };
        _detail = Theme.Wrapped("", Theme.Dim, 9f);

        _close = Theme.Action("Close", false);
        _close.Enabled = false;
        _close.Click += (_, _) => Close();

        FlowLayoutPanel buttons = Theme.Buttons();
        buttons.Controls.Add(_close);

        stack.Controls.Add(header);
        stack.Controls.Add(_headline);
        stack.Controls.Add(_bar);
        stack.Controls.Add(_detail);
        stack.Controls.Add(buttons);
        Controls.Add(stack);
    }

    public void Step(int percent, string headline, string detail = "")
    {
        // Worker threads report through here. BeginInvoke queues the update onto the UI thread
        // without blocking the worker.
        if (InvokeRequired) { BeginInvoke(() => Step(percent, headline, detail)); return; }
        // Clamp keeps the value inside the bar's 0 to 100 range. Assigning a value outside it
        // would throw.
        _bar.Value = Math.Clamp(percent, 0, 100);
        _headline.Text = headline;
        _detail.Text = detail;
        // Refresh repaints at once, so quick successive steps are still seen.
        Refresh();
    }

    public void Finish(bool ok, string message)
    {
        if (InvokeRequired) { BeginInvoke(() => Finish(ok, message)); return; }
        // On failure the bar stays where it stopped, which shows how far the work got.
        if (ok) _bar.Value = 100;
        _headline.Text = ok ? "Done." : "That didn't work.";
        _headline.ForeColor = ok ? Theme.Green : Theme.Red;
        _detail.Text = message;
        _close.Enabled = true;
        ControlBox = true;
        _close.Focus();
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a worker thread with live progress, then shows
    /// the outcome. The work must report through the callback it is handed -- never
    /// touch this form directly -- so the UI stays responsive while a multi-file DCS
    /// install is still running on disk.
    /// </summary>
    public static InstallResult RunWithProgress(string title, Func<Action<int, string, string>, InstallResult> work)
    {
        // Disposed on return: ShowDialog only hides a closed window, so its handles stay until then.
        using var win = new ProgressWindow(title);
        // This default is only returned if the Shown handler never finishes, for example when the
        // window is closed before the work ends.
        InstallResult result = new InstallResult(false, "did not run");

        // The work starts on Shown, so the window is on screen before the first progress report
        // reaches it.
        win.Shown += async (_, _) =>
        {
            result = await Task.Run(() =>
            {
                // Any exception becomes a failed InstallResult, so the window always reaches
                // Finish and its Close button is always enabled.
                try { return work((p, h, d) => win.Step(p, h, d)); }
                catch (Exception ex)
                {
                    Log.Error("progress task failed", ex);
                    return new InstallResult(false, ex.Message);
                }
            });
            win.Finish(result.Ok, result.Message);
        };
        // ShowDialog blocks until the user closes the window, and it can only be closed once
        // Finish has enabled closing, so the result is final when returned.
        win.ShowDialog();
        return result;
    }
}
