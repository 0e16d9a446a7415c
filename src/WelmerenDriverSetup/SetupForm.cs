/*
 * Builds the setup window in code and keeps it in step with the attached receivers. Each read of
 * the devices refreshes the rows, the plan of repair targets, the message line, the consent box
 * and whether Install is enabled. The plan field is shared by that read and by the consent
 * handler, so consent is judged against the latest read. Install runs DriverSetupRunner.Run off
 * the UI thread and shows each step on the message line. It then rereads the devices and shows the
 * result text, whose details Copy details puts on the clipboard.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZaldeFen;
using ZaldeFen.Core;
namespace WelmerenDriverSetup
{
    // The setup window, built in code: the receiver list, one message line, the TV consent box and the buttons.
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// JobTests reads these controls directly to check the rows, the consent box and the
        /// Install state.
        /// </summary>
        internal readonly ListView Receivers = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
        internal readonly Label Message = new Label { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(6) };
        internal readonly CheckBox TvConsent = new CheckBox { Text = DriverSetupLogic.TvConsentText, Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6, 0, 6, 0) };
        /// <summary>
        /// Copy details starts disabled and is enabled only at the end of RunInstall, after result
        /// is set, so its handler can rely on result not being null.
        /// </summary>
        internal readonly Button InstallButton = new Button { Text = "Install", AutoSize = true }, RefreshButton = new Button { Text = "Refresh", AutoSize = true }, CopyDetailsButton = new Button { Text = "Copy details", AutoSize = true, Enabled = false };
        /// <summary>
        /// Empty only until the constructor's first ReadReceivers call, which runs before the form
        /// can be shown.
        /// </summary>
        ReceiverDriverTarget[] plan = Array.Empty<ReceiverDriverTarget>();
        SetupResult? result;
        public SetupForm()
        {
            Text = "WelmeRen USB Driver Setup";
            ClientSize = new Size(620, 300);
            Receivers.Columns.Add("Receiver", 330);
            Receivers.Columns.Add("State", 270);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { InstallButton, RefreshButton, CopyDetailsButton });
            // Docking runs from the last control added, so the list fills what the bottom rows leave.
            Controls.AddRange(new Control[] { Receivers, Message, TvConsent, buttons });
            RefreshButton.Click += (_, _) => ReadReceivers();
            // Unticking the box turns Install off again when the plan holds a target that replaces
            // a TV-tuner driver; CanInstall decides from the current plan.
            TvConsent.CheckedChanged += (_, _) => InstallButton.Enabled = DriverSetupLogic.CanInstall(plan, TvConsent.Checked);
            InstallButton.Click += async (_, _) => await RunInstall();
            CopyDetailsButton.Click += (_, _) => Clipboard.SetText(result!.Details);
            ReadReceivers();
        }
        // One read of the devices gives both the rows and the plan, so the list and the buttons never disagree.
        void ReadReceivers()
        {
            var devices = ReceiverDevices.Read();
            var rows = DriverSetupLogic.Rows(devices);
            plan = ReceiverDriverPolicy.Plan(devices);
            Receivers.Items.Clear();
            foreach (var r in rows) Receivers.Items.Add(new ListViewItem(new[] { r.Name, r.StateText }));
            // An empty list wins first; otherwise SkippedText's warning about a working twin, else
            // blank when some target may be repaired, else the nothing-to-do text. Example: a
            // driverless 2832 receiver beside a working 2832 gives the skipped text.
            Message.Text = rows.Length == 0 ? DriverSetupLogic.NoReceiverText
                : DriverSetupLogic.SkippedText(plan) ?? (plan.Any(t => t.RepairAllowed) ? "" : DriverSetupLogic.NothingToDoText);
            // Consent is cleared on every read, so a new plan needs a fresh tick before any
            // TV-tuner driver is replaced.
            TvConsent.Checked = false;
            TvConsent.Visible = DriverSetupLogic.NeedsTvConsent(plan);
            InstallButton.Enabled = DriverSetupLogic.CanInstall(plan, false);
        }
        async Task RunInstall()
        {
            // Everything is disabled for the whole run, so no second install or refresh can
            // overlap it; Install comes back only through ReadReceivers afterwards.
            InstallButton.Enabled = RefreshButton.Enabled = CopyDetailsButton.Enabled = TvConsent.Enabled = false;
            // The Progress is created on the UI thread, so each reported step is posted back to it
            // and the label is only set from there.
            var progress = new Progress<string>(step => Message.Text = step);
            result = await Task.Run(() => DriverSetupRunner.Run(progress));
            // The reread shows the new driver states but also resets consent and overwrites the
            // message, which is why the result text is set after it.
            ReadReceivers();
            Message.Text = result.Text;
            RefreshButton.Enabled = CopyDetailsButton.Enabled = TvConsent.Enabled = true;
        }
    }
}
