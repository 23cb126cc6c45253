/*
 * A modal dialog that turns a DeploymentSurvey into one RepairAction chosen by the tester. It
 * lists what the survey found as plain text, then offers up to three options, each built by Option
 * as a radio button with an explanation in a panel of its own. The restore option appears only
 * when a predecessor backup exists. The "(recommended)" label sits on restore or on remove,
 * depending on PredecessorIsStale. Continue stays disabled until an option is checked, then stores
 * that option's Tag in Chosen. Cancel leaves Chosen null.
 */
using QUADETIX.Core;

namespace QUADETIX.Tray;

/// <summary>
/// Shown when QUADETIX files are found that this installer has no record of. The tester
/// is shown what is actually there and what each choice means before anything moves.
/// </summary>
public sealed class RepairWindow : Form
{
    /// <summary>
    /// Null unless Continue was pressed; its value comes from the Tag of the checked radio button.
    /// </summary>
    public RepairAction? Chosen { get; private set; }

    /// <summary>
    /// Filled by Option in the order the options are added. The CheckedChanged wiring further down
    /// loops over this list, so any option added after that loop would get no exclusivity handling
    /// and would never enable Continue.
    /// </summary>
    private readonly List<RadioButton> _options = new();

    public RepairWindow(DeploymentSurvey survey)
    {
        Theme.ApplyTo(this);
        Text = "Fix Existing QUADETIX Files";
        TopMost = true;

        TableLayoutPanel stack = Theme.Stack();
        stack.Controls.Add(Head("Fix existing QUADETIX files"));

        stack.Controls.Add(Theme.Wrapped(
            "This PC already has QUADETIX files that this installer did not put there, so " +
            "it has no record of what they replaced. Pick what should happen to them.",
            Theme.Body, 9f));

        stack.Controls.Add(Head("What was found"));
        stack.Controls.Add(Theme.Wrapped(Findings(survey), Theme.Dim, 9f));

        stack.Controls.Add(Head("What would you like to do?"));

        // When a backup of the replaced file is present, putting it back is offered
        // first, and says whether it is still the right choice.
        bool stale = survey.PredecessorIsStale;
        if (survey.AnyPredecessor)
        {
            // First throws if no slot has a PredecessorPath, so this depends on AnyPredecessor
            // agreeing with the slots. When several slots hold backups, the text names only the
            // first one's identity.
            SlotFinding p = survey.Slots.First(s => s.PredecessorPath is not null);
            stack.Controls.Add(Option(RepairAction.RestorePredecessor,
                stale ? "Put the previous file back" : "Put the previous file back  (recommended)",
                stale
                    ? $"The backup beside it belongs to {p.PredecessorIdentity} -- but that mod " +
                      $"has since moved to a different loader and is already running from it. " +
                      $"Putting this file back would load that mod twice. Only choose this if you " +
                      $"know you want its old version.dll active again."
                    : $"A backup of the file QUADETIX replaced is sitting next to it, and it belongs " +
                      $"to {p.PredecessorIdentity}. This puts it back, removes the QUADETIX files " +
                      $"and leaves DCS as it was. You can then install cleanly."));
        }

        // Worked cases: with a predecessor that is not stale, restore carries the recommendation
        // and this becomes "Just remove". With a stale predecessor, or with none at all, remove is
        // the recommended one.
        string removeTitle = survey.AnyPredecessor && !stale
            ? "Just remove the QUADETIX files"
            : "Remove the QUADETIX files  (recommended)";
        stack.Controls.Add(Option(RepairAction.RemoveOurs, removeTitle,
            "Deletes the QUADETIX display file and its scripts and leaves the version.dll " +
            "slot empty. " +
            (stale
                ? "This is the right one here: nothing is using that slot any more, so " +
                  "leaving it empty is how DCS should look. "
                : "Correct if nothing else was using it. ") +
            "A copy of everything removed is kept."));
        // Offered in every case, and never marked as recommended.
        stack.Controls.Add(Option(RepairAction.AdoptAsAbsent,
            "Keep them and start managing them",
            "Leaves the files where they are and begins a record, so Uninstall can remove " +
            "them later. It cannot put back whatever version.dll held before, because that " +
            "was never recorded -- if another mod used that slot, its file is already gone."));

        stack.Controls.Add(Theme.Wrapped(
            "Close DCS before continuing. Nothing here deletes without keeping a copy first.",
            Theme.Amber, 9f));

        Button go = Theme.Action("Continue", true);
        // No option starts checked, so Continue is enabled only by the CheckedChanged handler
        // below.
        go.Enabled = false;
        go.Click += (_, _) =>
        {
            // Cannot run with nothing checked, because the button is enabled only while some
            // option is checked.
            Chosen = (RepairAction?)_options.First(r => r.Checked).Tag;
            DialogResult = DialogResult.OK;
            Close();
        };
        Button cancel = Theme.Action("Cancel", false);
        // Chosen is cleared here, so closing through Cancel always reports null.
        cancel.Click += (_, _) => { Chosen = null; Close(); };

        // Guards against re-entry. Unchecking the other options raises CheckedChanged on each of
        // them, and those nested passes must return early.
        bool settling = false;
        foreach (var r in _options)
            r.CheckedChanged += (sender, _) =>
            {
                if (settling) return;
                // Each option sits in its own panel, so WinForms' own mutual exclusion
                // does not reach across them. Uncheck the others here, ignoring the
                // CheckedChanged passes that this raises.
                if (sender is RadioButton picked && picked.Checked)
                {
                    settling = true;
                    foreach (var other in _options.Where(o => o != picked)) other.Checked = false;
                    settling = false;
                }
                // Recomputed on every change, so Continue follows the real checked state,
                // including when options are being unchecked.
                go.Enabled = _options.Any(x => x.Checked);
            };

        FlowLayoutPanel buttons = Theme.Buttons();
        buttons.Controls.Add(go);
        buttons.Controls.Add(cancel);
        stack.Controls.Add(buttons);
        Controls.Add(stack);
        CancelButton = cancel;
    }

    private static Label Head(string text)
    {
        // Section heading: green bold text, with extra top margin to separate it from the previous
        // block.
        Label l = Theme.Wrapped(text, Theme.Green, 11f, FontStyle.Bold);
        l.Margin = new Padding(0, 10, 0, 6);
        return l;
    }

    private static string Findings(DeploymentSurvey survey)
    {
        var lines = new List<string>();
        foreach (SlotFinding s in survey.Slots)
        {
            // Takes the last folder name of the slot path. For example, a BinDir ending in "\bin"
            // is shown as "bin\version.dll".
            string slot = Path.GetFileName(s.BinDir);
            // A version.dll that is not ours is listed only so the tester sees it. No option acts
            // on it.
            if (s.OursPresent) lines.Add(slot + "\\version.dll  -  a QUADETIX display file");
            else if (File.Exists(Path.Combine(s.BinDir, "version.dll")))
                lines.Add(slot + "\\version.dll  -  not ours; it will be left alone");
            // The size uses the N0 format, so 123456 bytes is shown with group separators, as
            // "123,456" in an English culture.
            if (s.PredecessorPath is not null)
                lines.Add($"{slot}\\{Path.GetFileName(s.PredecessorPath)}  -  {s.PredecessorBytes:N0} bytes, {s.PredecessorIdentity}" +
                          (s.PredecessorSuperseded ? "  (no longer used - that mod loads another way now)" : ""));
        }
        if (survey.FeedPresent) lines.Add("Saved Games\\Scripts\\hmd_overlay_feed.lua");
        if (survey.HookPresent) lines.Add("Saved Games\\Scripts\\Hooks\\HMD_overlay_hook.lua");
        if (survey.ExportChained) lines.Add("Saved Games\\Scripts\\Export.lua  -  contains a QUADETIX entry");
        // Every legacy path gets the same suffix, decided once by the survey-wide
        // LegacyCockpit.State.
        foreach (string legacy in survey.LegacyCockpit.Paths)
            lines.Add(legacy + (survey.LegacyCockpit.State == LegacyCockpitState.Refused
                ? "  -  older QUADETIX edit; will be LEFT ALONE, see below"
                : "  -  from the old in-cockpit version of this mod"));
        // The empty-case message appears only when no slot, script or legacy entry produced a
        // line.
        return lines.Count == 0 ? "Nothing of ours is on this PC." : string.Join("\n", lines);
    }

    /// <summary>A radio button carrying the title, with a wrapped explanation under
    /// it, stacked in a panel of their own.</summary>
    private Control Option(RepairAction action, string title, string detail)
    {
        // The action is stored in Tag, and Continue reads it back from whichever radio is checked.
        var radio = new RadioButton
        {
            Text = title, Tag = action, AutoSize = true,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold), ForeColor = Theme.Text,
            Margin = new Padding(0, 4, 0, 2),
        };
        // Registering here is what lets the constructor's handler and the Continue button see this
        // option.
        _options.Add(radio);

        Label body = Theme.Wrapped(detail, Theme.Dim, 9f);
        // The left margin of 20 indents the explanation under the radio button's title.
        body.Margin = new Padding(20, 0, 0, 10);

        var pair = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Margin = new Padding(0), BackColor = Color.Transparent };
        pair.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pair.Controls.Add(radio);
        pair.Controls.Add(body);
        return pair;
    }
}
