/*
 * A modal form that takes a pasted licence key and hands it to Licence.Install. Unlock, Paste and
 * the Enter key all reach TryUnlock, which either records acceptance and closes with
 * DialogResult.OK, or keeps the form open and shows the install error. Cancel and Escape close
 * with DialogResult.Cancel. When LicenceKeys.Configured is false, a warning is shown from the
 * start, but the buttons stay active.
 */
using QUADETIX.Core;

namespace QUADETIX.Tray;

/// <summary>
/// Asks the tester for the licence key that was sent to them and installs it.
/// </summary>
public sealed class LicenceWindow : Form
{
    private readonly TextBox _entry;
    private readonly Label _status;

    /// <summary>
    /// Set true only on TryUnlock's success path, so after the dialog closes it matches a
    /// DialogResult of OK.
    /// </summary>
    public bool Accepted { get; private set; }

    public LicenceWindow()
    {
        Text = "F-14B(U) Fictional HMD  -  licence key";
        Theme.ApplyTo(this);

        TableLayoutPanel stack = Theme.Stack();
        stack.Controls.Add(Theme.Wrapped("Enter your licence key", Theme.Text, 13.5f, FontStyle.Bold));
        stack.Controls.Add(Theme.Wrapped(
            "This is a private test build. Paste the key that was sent to you \u2014 it carries " +
            "your name, and your name is shown on the helmet display, so please don't pass " +
            "this build or your key to anyone.",
            Theme.Body, 9f));

        _entry = new TextBox
        {
            Multiline = true,
            Height = 58,
            Width = 440,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(16, 18, 22),
            ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 0, 0, 8),
            Tag = 440,
        };
        stack.Controls.Add(_entry);

        // Starts empty and is written only through Say, so each paste notice, setup warning or
        // unlock outcome replaces the previous one.
        _status = Theme.Wrapped("", Theme.Dim, 9f);
        stack.Controls.Add(_status);

        FlowLayoutPanel buttons = Theme.Buttons();
        Button unlock = Theme.Action("Unlock", true);
        Button paste = Theme.Action("Paste", false);
        Button cancel = Theme.Action("Cancel", false);

        unlock.Click += (_, _) => TryUnlock();
        // Paste replaces the whole entry rather than inserting at the caret, then tries the key at
        // once. With no text on the clipboard the entry is left as it was.
        paste.Click += (_, _) =>
        {
            if (Clipboard.ContainsText())
            {
                _entry.Text = Clipboard.GetText();
                TryUnlock();
                return;
            }
            Say("There is no text on the clipboard to paste.", Theme.Amber);
        };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        buttons.Controls.Add(unlock);
        buttons.Controls.Add(paste);
        buttons.Controls.Add(cancel);
        stack.Controls.Add(buttons);
        Controls.Add(stack);
        AcceptButton = unlock;
        CancelButton = cancel;

        // Any later unlock attempt still goes to Licence.Install, and its error message overwrites
        // this warning.
        if (!LicenceKeys.Configured)
            Say("This build has no signing key compiled in, so no key can be checked. " +
                "That is an author-side setup step, not something you can fix.", Theme.Amber);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Theme.ScaleWidths(this);
        _entry.Focus();
    }

    private void Say(string text, Color colour)
    {
        _status.Text = text;
        _status.ForeColor = colour;
    }

    private void TryUnlock()
    {
        if (Licence.Install(_entry.Text, out string error))
        {
            // Read only after Install has reported success; its Tag is used to greet the tester by
            // name.
            Licence licence = Licence.Current;
            Accepted = true;
            Say("Thank you, " + licence.Tag + ". Unlocked.", Theme.Green);
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        // The form stays open and the typed text is kept, so the key can be corrected and tried
        // again.
        Say(error, Theme.Red);
    }
}
