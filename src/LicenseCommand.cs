/*
 * A Revit command and dialog for activating, checking and releasing the license on this PC through
 * ObnevanLicense. LicenseCommand opens LicenseForm, and AlwaysAvailable keeps the command enabled.
 * The form holds the saved license record in _s. Each button calls the licensing service with Busy
 * switched on and, after Verify, Refresh or Release, reloads _s from storage. It then calls
 * ShowState, which works out the enabled controls and the status text from ObnevanLicense.Check.
 * The normal order is Send code, which saves the details and requests an emailed code, then
 * Verify, which activates or leaves the request pending, then Check again to pick up approval.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using OBNEVAN.Licensing;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using TextBox = System.Windows.Forms.TextBox;

namespace VelreRel
{
    /// <summary>
    /// The command only shows a dialog and changes no model data, so it runs under a read-only
    /// transaction.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class LicenseCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Passing false leaves out the opening line saying that a license is required. The
            // dialog result is ignored and the command always reports success.
            using (var frm = new LicenseForm(false)) { frm.ShowDialog(); }
            return Result.Succeeded;
        }
    }

    /// <summary>The license tile must always open, even unverified: it is how a user
    /// activates.</summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication app, CategorySet selected) { return true; }
    }

    public class LicenseForm : Form
    {
        /// <summary>
        /// Replaced by a fresh Load after each Verify, Refresh and Release, so ShowState reads the
        /// latest stored record and not the copy held before the call.
        /// </summary>
        private ObnevanLicense.Saved _s;
        private readonly TextBox _name = new TextBox(), _company = new TextBox(), _email = new TextBox(), _code = new TextBox();
        private readonly CheckBox _consent = new CheckBox();
        private readonly Button _send = new Button(), _verify = new Button(), _check = new Button(),
            _release = new Button(), _close = new Button();
        private readonly Label _status = new Label(), _intro = new Label();

        public LicenseForm(bool fromCommand)
        {
            Text = "VelreRel - License";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            ClientSize = new Size(540, 430);

            _intro.SetBounds(16, 12, 506, 52);
            _intro.Text = (fromCommand ? "This tool needs an active VelreRel license on this PC.\n" : "")
                + "Get a code by email and type it here. OBNEVAN Engineering approves it, then the tools open.";
            Controls.Add(_intro);

            int y = 70;
            Row("Name", _name, y); y += 32;
            Row("Company (optional)", _company, y); y += 32;
            Row("Email", _email, y); y += 34;
            _consent.SetBounds(16, y, 506, 50);
            _consent.Text = "I agree that OBNEVAN Engineering keeps my email, name, company and an anonymous PC id to manage my license. "
                + "Nothing from my projects or models is ever sent.";
            _consent.CheckAlign = ContentAlignment.TopLeft; _consent.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(_consent); y += 56;

            _send.SetBounds(150, y, 170, 32); _send.Text = "Send code";
            _send.Click += (a, b) => SendCode();
            Controls.Add(_send); y += 44;

            var lc = new Label { Text = "Code from the email", AutoSize = false }; lc.SetBounds(16, y + 4, 132, 22); Controls.Add(lc);
            // MaxLength 6 matches the length check in VerifyCode.
            _code.SetBounds(150, y, 110, 26); _code.MaxLength = 6; _code.Font = new Font("Consolas", 12f);
            Controls.Add(_code);
            // A doubled ampersand shows as a literal & because a single one marks a keyboard
            // mnemonic.
            _verify.SetBounds(270, y - 1, 170, 32); _verify.Text = "Verify && activate";
            _verify.Click += (a, b) => VerifyCode();
            Controls.Add(_verify); y += 44;

            _status.SetBounds(16, y, 506, 78); _status.BorderStyle = BorderStyle.FixedSingle;
            _status.Padding = new Padding(8, 6, 8, 6);
            _status.Font = new Font("Segoe UI", 9.5f);
            Controls.Add(_status); y += 90;

            _check.SetBounds(16, y, 130, 32); _check.Text = "Check again";
            _check.Click += (a, b) => CheckAgain();
            _release.SetBounds(154, y, 150, 32); _release.Text = "Release this PC";
            _release.Click += (a, b) => ReleasePc();
            _close.SetBounds(412, y, 110, 32); _close.Text = "Close";
            _close.DialogResult = DialogResult.Cancel;
            Controls.Add(_check); Controls.Add(_release); Controls.Add(_close);
            CancelButton = _close;

            ObnevanTheme.Apply(this, "VelreRel License", "Activation for this PC  ·  OBNEVAN Engineering");
            Primary(_send); Primary(_verify);
            _status.BackColor = Color.White;

            // Prefills the details from the saved record; the status is first worked out once the
            // form is on screen, through the Shown handler.
            _s = ObnevanLicense.Load();
            _name.Text = _s.Name; _company.Text = _s.Company; _email.Text = _s.Email;
            Shown += (a, b) => ShowState(null);
        }

        private void Row(string label, TextBox box, int y)
        {
            var l = new Label { Text = label, AutoSize = false }; l.SetBounds(16, y + 3, 132, 22); Controls.Add(l);
            box.SetBounds(150, y, 372, 24); Controls.Add(box);
        }

        private static void Primary(Button b)
        {
            b.BackColor = ObnevanTheme.Navy; b.ForeColor = Color.White;
            b.FlatAppearance.BorderColor = ObnevanTheme.Navy;
            b.FlatAppearance.MouseOverBackColor = ObnevanTheme.NavyMid;
        }

        private void Busy(bool on)
        {
            Cursor = on ? Cursors.WaitCursor : Cursors.Default;
            foreach (Control c in new Control[] { _send, _verify, _check, _release }) c.Enabled = !on;
            if (on) { _status.ForeColor = ObnevanTheme.Muted; _status.Text = "Talking to the OBNEVAN server..."; }
            // Lets the wait cursor, disabled buttons and busy text repaint before the server call
            // that follows blocks the UI thread.
            Application.DoEvents();
        }

        private void Say(string text, Color c)
        {
            _status.ForeColor = c; _status.Text = text;
        }

        private void ShowState(string extra)
        {
            LicenseToken tok;
            LicenseState st = ObnevanLicense.Check(_s, out tok);
            // NeedsRefresh still counts as activated, so the form shows ACTIVE and offers Release
            // in that state too.
            bool activated = st == LicenseState.Valid || st == LicenseState.NeedsRefresh;
            // Pending needs both a stored secret and the stored status "pending"; an activated
            // license is never shown as pending.
            bool pending = !activated && !string.IsNullOrEmpty(_s.Secret) && _s.Status == "pending";

            // While activated, the detail fields and the code controls are locked. Check again
            // needs a stored secret, and Release is only offered when activated.
            foreach (Control c in new Control[] { _name, _company, _email, _consent, _send, _code, _verify })
                c.Enabled = !activated;
            _check.Enabled = !string.IsNullOrEmpty(_s.Secret);
            _release.Enabled = activated;

            // The branches run in priority order: activated, clock set back, pending, other stored
            // status with a secret, then not activated. Each branch adds extra as a further line,
            // but the last one shows extra alone in red. For example, pressing Send code with an
            // empty name on a fresh PC shows only "Please write your name." in red.
            if (activated)
            {
                // The end date shown is the local date one day before ExpiresAt; a token without
                // ExpiresAt reads as having no end date.
                Say("ACTIVE on this PC  -  " + tok.Email + "  (" + tok.LicenseId + ", " + tok.Type + ")\n"
                    + (tok.ExpiresAt.HasValue ? "License ends " + tok.ExpiresAt.Value.ToLocalTime().AddDays(-1).ToString("yyyy-MM-dd") : "No end date")
                    + ".  Works without internet until " + tok.ValidUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "."
                    + (extra != null ? "\n" + extra : ""), Color.FromArgb(20, 110, 60));
            }
            else if (ObnevanLicense.ClockWentBack(_s))
                Say("The date or time of this PC is earlier than the last time VelreRel ran here.\n"
                    + "Set the correct date and time, connect to the internet and press Check again."
                    + (extra != null ? "\n" + extra : ""), Color.FromArgb(170, 40, 40));
            else if (pending)
                Say("WAITING FOR APPROVAL  -  " + _s.Email + "\n"
                    + "You get an email from OBNEVAN Engineering when it is approved, then press Check again (or just use any OBNEVAN tool)."
                    + (extra != null ? "\n" + extra : ""), ObnevanTheme.NavyMid);
            else if (!string.IsNullOrEmpty(_s.Status) && _s.Status != "pending" && !string.IsNullOrEmpty(_s.Secret))
                Say(StatusText(_s.Status) + (extra != null ? "\n" + extra : ""), Color.FromArgb(170, 40, 40));
            else
                Say(extra ?? "Not activated yet. Fill in your details and press Send code.",
                    extra != null ? Color.FromArgb(170, 40, 40) : ObnevanTheme.Muted);
        }

        /// <summary>
        /// Turns the known server status words into messages; any other word is shown raw after
        /// "Status: ".
        /// </summary>
        private static string StatusText(string s)
        {
            switch (s)
            {
                case "rejected": return "Your request was not approved. Contact OBNEVAN Engineering.";
                case "revoked": return "Your license was cancelled. Contact OBNEVAN Engineering.";
                case "expired": return "Your license has expired. Contact OBNEVAN Engineering to renew it.";
                case "device_limit": return "Your license is already used on another PC. Release it there first, or ask OBNEVAN Engineering.";
                case "device_revoked": return "This PC was removed from your license. Contact OBNEVAN Engineering.";
                default: return "Status: " + s;
            }
        }

        private void SendCode()
        {
            // The email is lower-cased before it is checked and saved. The check only requires an
            // @ and a dot somewhere in the text.
            string email = _email.Text.Trim().ToLowerInvariant();
            if (_name.Text.Trim().Length < 2) { ShowState("Please write your name."); _name.Focus(); return; }
            if (!email.Contains("@") || !email.Contains(".")) { ShowState("Please write a valid email."); _email.Focus(); return; }
            if (!_consent.Checked) { ShowState("Please tick the consent box first."); return; }

            _s.Name = _name.Text.Trim(); _s.Company = _company.Text.Trim(); _s.Email = email;
            // The details are stored before the server call, so they are kept even if the request
            // fails; a failed save stops here with the CannotSave message.
            if (!ObnevanLicense.Save(_s)) { ShowState(ObnevanLicense.CannotSave()); return; }

            Busy(true);
            var r = ObnevanLicense.RequestCode(email, true);
            Busy(false);
            // ShowState(null) first refreshes the controls, then Say replaces the status text with
            // the sent notice.
            if (r.Http == 200) { ShowState(null); Say("A 6-digit code was sent to " + email + " from codes@licensing.example.\nCheck the inbox (and Spam). It is valid for 10 minutes.", ObnevanTheme.NavyMid); _code.Focus(); }
            else ShowState(ObnevanLicense.Explain(r));
        }

        private void VerifyCode()
        {
            string code = _code.Text.Trim();
            // Only the length is checked; non-digit characters still go to the server.
            if (code.Length != 6) { ShowState("Write the 6-digit code from the email."); _code.Focus(); return; }
            // A saved email exists only after Send code got past its checks and saved the record.
            if (string.IsNullOrEmpty(_s.Email)) { ShowState("Press Send code first."); return; }
            Busy(true);
            var r = ObnevanLicense.Verify(_s, code);
            Busy(false);
            _s = ObnevanLicense.Load();
            // There are three outcomes. Ok means activated. HTTP 200 with a stored status of
            // pending means the email was verified and the request is waiting, so the code box is
            // cleared. Anything else is turned into a message by Explain.
            if (r.Ok) ShowState("Activated - every OBNEVAN tool is open now.");
            else if (r.Http == 200 && _s.Status == "pending")
            { _code.Text = ""; ShowState("Email verified. Your request was sent to OBNEVAN Engineering."); }
            else ShowState(ObnevanLicense.Explain(r));
        }

        private void CheckAgain()
        {
            Busy(true);
            var r = ObnevanLicense.Refresh(_s);
            Busy(false);
            _s = ObnevanLicense.Load();
            // An HTTP 200 reply that is not Ok calls ShowState(null), so the reloaded stored
            // status (for example pending or rejected) decides the message.
            if (r.Ok) ShowState("Up to date.");
            else if (r.Http == 200) ShowState(null);
            else ShowState(ObnevanLicense.Explain(r));
        }

        private void ReleasePc()
        {
            // Any answer other than Yes returns before any server call.
            if (MessageBox.Show(this, "Release the license from this PC?\nYou can then activate it on another PC. To use it here again you verify your email again.",
                "VelreRel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Busy(true);
            var r = ObnevanLicense.Release(_s);
            Busy(false);
            _s = ObnevanLicense.Load();
            // The release is reported as done only for HTTP 200 with no error; otherwise Explain
            // describes the reply.
            ShowState(r.Http == 200 && r.Error == null ? "This PC was released." : ObnevanLicense.Explain(r));
        }
    }
}
