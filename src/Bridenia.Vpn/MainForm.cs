/*
 * Tray window of the VPN client. A four-second timer polls the service through Rpc.Call for a
 * status snapshot, and Render turns each snapshot into labels, the profile list, the event list,
 * button states and a coloured tray icon. Each button sends one Request through Send, which shows
 * a failed reply and then polls again, so the window reflects the change. The window can start
 * hidden and is then shown only from the tray or through ShowUiMessage; closing it by hand hides
 * it. A preview instance renders a saved snapshot once and sends nothing.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Bridenia.Vpn;

internal sealed class MainForm : Form
{
    private const string Unreachable = "The BRIDENIA VPN service is not reachable. Retrying… If this persists, restart the computer or reinstall BRIDENIA VPN.";
    private readonly bool preview;
    /// <summary>
    /// refreshing and again keep one Poll running at a time: a call during a poll only sets again,
    /// and the running poll then loops once more.
    /// </summary>
    private bool allowShow, refreshing, again;
    private Snapshot? status;
    /// <summary>
    /// Stays Denied until a snapshot with a parseable role arrives; all button enabling in Render
    /// derives from it.
    /// </summary>
    private AccessRole role = AccessRole.Denied;
    private string product = "BRIDENIA VPN";
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 4000 };
    private readonly NotifyIcon tray = new();
    private readonly ContextMenuStrip menu = new();
    /// <summary>
    /// The executable's own icon, or the shared system icon when none can be extracted; Dispose
    /// leaves the shared one alone.
    /// </summary>
    private readonly Icon basis = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
    private Icon? trayIcon;
    private Color trayColor;
    private readonly Label notice = new() { AutoSize = true, ForeColor = Color.Firebrick, Anchor = AnchorStyles.Left | AnchorStyles.Right, Visible = false };
    private readonly Label details = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Label mainVpn = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Label eventsTitle = Caption("Recent events");
    private readonly ListView profiles = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
    private readonly ListBox events = new() { Height = 130, HorizontalScrollbar = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly FlowLayoutPanel adminButtons = Row(), profileButtons = Row(), accessButtons = Row();
    private readonly Button import, connect, disconnect, delete, automatic, mainToggle, adopt, logout;

    /// <summary>
    /// Live instance: it polls at once and then on every timer tick.
    /// </summary>
    public MainForm(bool startupBootstrap, bool startHidden) : this(null, startHidden)
    {
        timer.Tick += async (_, _) => await Poll();
        timer.Start();
        _ = Poll();
    }

    /// <summary>
    /// Preview instance: no timer, and one Render of the saved snapshot.
    /// </summary>
    internal MainForm(Snapshot preview) : this(preview, false) => Render(preview, null);

    private MainForm(Snapshot? previewStatus, bool startHidden)
    {
        preview = previewStatus is not null;
        // When starting hidden, SetVisibleCore keeps the form invisible until ShowUi sets this.
        allowShow = !startHidden;
        SuspendLayout();
        Text = product;
        Icon = basis;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(760, 560);
        MinimumSize = new Size(560, 420);
        StartPosition = FormStartPosition.CenterScreen;

        // The automatic button sends the opposite of the current Automatic flag; the main toggle
        // sends disconnect-domain while the main VPN runs and connect-domain otherwise.
        automatic = AddButton(adminButtons, "Pause automatic mode", () => Send(new Request("automatic", Enabled: !status!.Automatic)));
        mainToggle = AddButton(adminButtons, "Connect main VPN", () => Send(new Request(status!.Domain?.Running == true ? "disconnect-domain" : "connect-domain")));
        adopt = AddButton(adminButtons, "Adopt pilot profile", () => Send(new Request("adopt-pilot")));
        import = AddButton(profileButtons, "Import profile…", Import);
        connect = AddButton(profileButtons, "Connect", () => Send(new Request("connect", Id: SelectedId)));
        disconnect = AddButton(profileButtons, "Disconnect", () => Send(new Request("disconnect", Id: SelectedId)));
        delete = AddButton(profileButtons, "Delete…", Delete);
        AddButton(accessButtons, "Unlock as administrator…", () => Unlock("unlock-admin", "Enter the VPN administrator password."));
        AddButton(accessButtons, "Unlock as user…", () => Unlock("unlock-user", "Enter the VPN user password."));
        logout = AddButton(accessButtons, "Log out", () => Send(new Request("logout")));
        accessButtons.Visible = false;

        profiles.Columns.Add("Name", 170);
        profiles.Columns.Add("State", 110);
        profiles.Columns.Add("Address", 120);
        profiles.Columns.Add("Detail", 320);
        // Selection changes re-run the enable rule for Connect, Disconnect and Delete.
        profiles.SelectedIndexChanged += (_, _) => EnableSelection();

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(10) };
        // Every row style carries 100, but only the one Percent row, the profile list, takes the
        // spare height; AutoSize rows fit their content.
        void Add(Control control, SizeType size = SizeType.AutoSize) { layout.RowStyles.Add(new RowStyle(size, 100)); layout.Controls.Add(control); }
        Add(notice); Add(details); Add(mainVpn); Add(adminButtons);
        Add(Caption("My additional profiles")); Add(profiles, SizeType.Percent); Add(profileButtons); Add(accessButtons);
        Add(eventsTitle); Add(events);
        Controls.Add(layout);
        ResumeLayout(false);

        menu.Items.Add("Open", null, (_, _) => ShowUi());
        // Exit hides the tray icon first and closes through Application.Exit, which OnFormClosing
        // does not turn into a hide.
        menu.Items.Add("Exit", null, (_, _) => { tray.Visible = false; Application.Exit(); });
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowUi(); };
        // The first Render has no snapshot and no problem, so the tray shows Starting in gray
        // until the first poll returns.
        Render(null, null);
        tray.Visible = true;
    }

    /// <summary>
    /// Profile rows carry the connection id in Tag; the id is null when nothing is selected.
    /// </summary>
    private string? SelectedId => profiles.SelectedItems.Count > 0 ? profiles.SelectedItems[0].Tag as string : null;

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Font = new Font(Control.DefaultFont, FontStyle.Bold), Margin = new Padding(3, 8, 3, 3) };
    private static FlowLayoutPanel Row() => new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };

    private Button AddButton(FlowLayoutPanel row, string text, Func<Task> action)
    {
        // Buttons start disabled; Render enables them from the role and the snapshot.
        var button = new Button { Text = text, AutoSize = true, Enabled = false };
        button.Click += async (_, _) =>
        {
            if (preview) MessageBox.Show(this, "This is a preview of a saved status. Nothing is sent to the service.", product, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else await action();
        };
        row.Controls.Add(button);
        return button;
    }

    private async Task Poll()
    {
        if (preview) return;
        if (refreshing) { again = true; return; }
        refreshing = true;
        try
        {
            do
            {
                again = false;
                Snapshot? snapshot = null;
                string? problem;
                try
                {
                    // The pipe call runs on the thread pool so the UI thread stays free; only
                    // exceptions Offline accepts become the retry notice.
                    var reply = await Task.Run(() => Rpc.Call(new Request("status")));
                    snapshot = reply.Status;
                    // A failed reply or one without a snapshot shows its message, and the window
                    // is rendered with no snapshot.
                    problem = reply.Ok && snapshot is not null ? null : reply.Message;
                }
                catch (Exception e) when (Offline(e)) { problem = Unreachable; }
                // The form may have been closed during the await; nothing is rendered then.
                if (IsDisposed) return;
                Render(snapshot, problem);
            } while (again);
        }
        finally { refreshing = false; }
    }

    private static bool Offline(Exception e) => e is IOException or TimeoutException or UnauthorizedAccessException or InvalidDataException or JsonException;

    private void Render(Snapshot? s, string? problem)
    {
        status = s;
        // A missing or unknown role string falls back to Denied.
        role = s is not null && Enum.TryParse<AccessRole>(s.Role, out var parsed) ? parsed : AccessRole.Denied;
        if (!string.IsNullOrEmpty(s?.ProductName)) product = s.ProductName;
        Text = product;
        notice.Text = problem ?? "";
        notice.Visible = problem is not null;
        details.Text = s is null ? "" :
            $"Access: {s.Role}    Endpoint: {s.Endpoint}    Domain joined: {(s.DomainJoined ? "yes" : "no")}\r\nMachine certificate: {(string.IsNullOrEmpty(s.Certificate) ? "none" : s.Certificate)}";
        var main = s?.Domain;
        mainVpn.Text = main is null ? "" :
            $"Main VPN: {main.State}{(string.IsNullOrEmpty(main.Detail) ? "" : " – " + main.Detail)}\r\nAddress: {(string.IsNullOrEmpty(main.Address) ? "none" : main.Address)}    Automatic mode: {(s!.Automatic ? "automatic" : "paused by a VPN administrator")}";

        // The list is rebuilt from scratch on every render, so the selected id is saved here and
        // matched again to keep the selection across polls.
        var selected = SelectedId;
        profiles.BeginUpdate();
        profiles.Items.Clear();
        foreach (var c in s?.Connections ?? [])
            profiles.Items.Add(new ListViewItem(new[] { c.Name, c.State, c.Address ?? "", c.Detail ?? "" }) { Tag = c.Id, Selected = c.Id == selected });
        profiles.EndUpdate();

        var admin = Roles.CanAdminister(role);
        // Only administrators see events; every other role gets an empty list.
        string[] recent = admin ? s?.RecentEvents ?? [] : [];
        // The list is replaced only when its content changes, so the scroll position survives
        // polls with no new events; a change scrolls to the newest line.
        if (!recent.SequenceEqual(events.Items.Cast<string>()))
        {
            events.Items.Clear();
            events.Items.AddRange(recent);
            if (recent.Length > 0) events.TopIndex = recent.Length - 1;
        }
        eventsTitle.Visible = events.Visible = admin;

        adminButtons.Visible = s is not null;
        automatic.Enabled = adopt.Enabled = admin;
        // Tick keeps the main VPN up in automatic mode: the toggle acts only while it is paused.
        mainToggle.Enabled = admin && s?.Automatic == false;
        automatic.Text = s?.Automatic == false ? "Resume automatic mode" : "Pause automatic mode";
        mainToggle.Text = main?.Running == true ? "Disconnect main VPN" : "Connect main VPN";
        import.Enabled = Roles.CanUseProfiles(role);
        accessButtons.Visible = s?.CertificateOnly == true;
        // Unlock and logout buttons follow the snapshot's presence first; logout is then narrowed
        // to roles that may use profiles.
        foreach (Control button in accessButtons.Controls) button.Enabled = s is not null;
        logout.Enabled = Roles.CanUseProfiles(role);
        EnableSelection();

        // Example: no snapshot and no problem gives Starting; no snapshot with a problem gives
        // Service not available and a red icon.
        var state = s is null ? (problem is null ? "Starting" : "Service not available") : main?.State ?? "Unknown";
        SetTray(s is null && problem is not null ? Color.Red : state switch
        {
            "Connected" => Color.LimeGreen,
            "Connecting" or "Reconnecting" or "Waiting" => Color.Orange,
            "Authentication failed" => Color.Red,
            _ => Color.Gray,
        }, product + ": " + state);
    }

    private void EnableSelection() => connect.Enabled = disconnect.Enabled = delete.Enabled = Roles.CanUseProfiles(role) && SelectedId is not null;

    private void SetTray(Color color, string text)
    {
        // A new icon is built only when the colour changes; the old one is disposed after the tray
        // holds the new one.
        if (trayIcon is null || color != trayColor)
        {
            var old = trayIcon;
            trayIcon = Native.StatusIcon(basis, color);
            trayColor = color;
            tray.Icon = trayIcon;
            old?.Dispose();
        }
        // Tray text is kept to 63 characters, so a long product name plus state is cut.
        tray.Text = text.Length > 63 ? text[..63] : text;
    }

    private async Task Send(Request request)
    {
        Reply reply;
        UseWaitCursor = true;
        // All three rows are disabled during a call so no second request starts; the finally
        // restores the rows, and each button keeps the Enabled value Render gave it.
        adminButtons.Enabled = profileButtons.Enabled = accessButtons.Enabled = false;
        try { reply = await Task.Run(() => Rpc.Call(request)); }
        catch (Exception e) when (Offline(e)) { reply = new(false, "The BRIDENIA VPN service is not reachable (" + e.Message + "). Try again in a moment."); }
        finally { UseWaitCursor = false; adminButtons.Enabled = profileButtons.Enabled = accessButtons.Enabled = true; }
        if (IsDisposed) return;
        if (!reply.Ok) MessageBox.Show(this, reply.Message, product, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // Polling after every reply, failed or not, shows the service's resulting state at once.
        await Poll();
    }

    private async Task Import()
    {
        using var open = new OpenFileDialog { Title = "Import a VPN profile", Filter = "OpenVPN profiles (*.ovpn)|*.ovpn" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        string bundle;
        try { bundle = await ProfileBundle.Read(open.FileName); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, e.Message, "Profile not imported", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var suggested = Path.GetFileNameWithoutExtension(open.FileName);
        // A cancelled dialog ends the import after the file has already been read.
        if (AskProfile(suggested) is not var (name, user, password)) return;
        // A blank name falls back to the file name without extension; empty credentials are sent
        // as null.
        await Send(new Request("import", Name: string.IsNullOrWhiteSpace(name) ? suggested : name.Trim(), Content: bundle,
            Username: string.IsNullOrEmpty(user) ? null : user, Password: string.IsNullOrEmpty(password) ? null : password));
    }

    private (string Name, string User, string Password)? AskProfile(string suggested)
    {
        using var form = new Form { Text = "Import VPN profile", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var name = new TextBox { Text = suggested, Width = 260 };
        var user = new TextBox { Width = 260 };
        var password = new TextBox { Width = 260, UseSystemPasswordChar = true };
        var ok = new Button { Text = "Import", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        buttons.Controls.AddRange([cancel, ok]);
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };
        grid.Controls.AddRange([Label("Name"), name, Label("Username (optional)"), user, Label("Password (optional)"), password, buttons]);
        grid.SetColumnSpan(buttons, 2);
        form.Controls.Add(grid);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Returns the raw texts; trimming and fallbacks are left to Import.
        return form.ShowDialog(this) == DialogResult.OK ? (name.Text, user.Text, password.Text) : null;

        static Label Label(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
    }

    private async Task Delete()
    {
        if (SelectedId is not { } id) return;
        // The confirmation uses the text of the selected row's first column.
        var name = profiles.SelectedItems[0].Text;
        if (MessageBox.Show(this, $"Delete the profile \"{name}\"? It is disconnected and removed from this computer.", product, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        await Send(new Request("delete", Id: id));
    }

    private async Task Unlock(string operation, string prompt)
    {
        using var form = new AdminPasswordForm(prompt);
        if (form.ShowDialog(this) == DialogResult.OK) await Send(new Request(operation, Password: form.Password));
    }

    private void ShowUi()
    {
        allowShow = true;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void SetVisibleCore(bool value)
    {
        if (!allowShow)
        {
            value = false;
            // The handle is still created while hidden, so the window can receive messages,
            // ShowUiMessage among them.
            if (!IsHandleCreated) CreateHandle();
        }
        base.SetVisibleCore(value);
    }

    protected override void WndProc(ref Message m)
    {
        // A zero ShowUiMessage is ignored, so message 0 is never taken as a show request.
        if (Native.ShowUiMessage != 0 && m.Msg == (int)Native.ShowUiMessage) ShowUi();
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing by hand hides the live window and keeps the tray; a preview window closes for
        // real.
        if (e.CloseReason == CloseReason.UserClosing && !preview) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        timer.Dispose();
        tray.Dispose();
        menu.Dispose();
        trayIcon?.Dispose();
        // The extracted icon is owned here; the shared system fallback is not disposed.
        if (basis != SystemIcons.Application) basis.Dispose();
    }
}
