using System.Reflection;
using DirectPay.Services;
using DirectPay.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectPay.Tests;

/// <summary>
/// Base of every test: a fresh data folder (Mono reads ApplicationData from XDG_CONFIG_HOME, set
/// here before AppPaths is first touched), the stores' static caches cleared, and a UI thread of
/// its own on which message boxes are read and closed and dialogs are answered.
/// </summary>
public abstract class AppTest
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "directpay-tests-" + Guid.NewGuid().ToString("N"));

    static AppTest() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    /// <summary>A loopback address with nothing behind it, so a sync fails at once unless a test answers it.</summary>
    private static readonly string NobodyUrl = LoopbackUrl();

    /// <summary>The Fire API replacement and the licence console stand-in, from stubs/.</summary>
    protected static readonly string StubUrl = LoopbackUrl();

    private static readonly StubServer Server = new(StubUrl);

    internal static string LoopbackUrl()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    internal static void UseLicenceConsole(string url) => Environment.SetEnvironmentVariable("MERCURY_CONSOLE_URL", url);

    protected static readonly FireData StubCredentials = FireData.Load();

    protected static void UseStubCredentials() => SettingsStore.Save(new FireSettings
    {
        ClientId = StubCredentials.ClientId, ClientKey = StubCredentials.ClientKey,
        RefreshToken = StubCredentials.RefreshToken, ApiBaseUrl = StubUrl,
    });

    /// <summary>The text of every message box shown, in order.</summary>
    protected readonly List<string> Messages = [];

    /// <summary>The answer given to Yes/No message boxes.</summary>
    protected DialogResult YesNoAnswer = DialogResult.Yes;

    private readonly Queue<Action<Form>> _dialogs = new();
    private readonly HashSet<Form> _seen = [];

    protected AppTest()
    {
        foreach (var file in Directory.GetFiles(AppPaths.DataDir)) File.Delete(file);
        SetStatic(typeof(UserStore), "_data", null);
        SetStatic(typeof(AuditLog), "_lastHash", null);
        SetStatic(typeof(SyncService), "<State>k__BackingField", new LicenceState());
        SetStatic(typeof(SyncService), "<LastError>k__BackingField", null);
        Session.End();
        UseLicenceConsole(NobodyUrl);
    }

    protected static void SetStatic(Type type, string field, object? value) =>
        type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);

    private protected static AppUser SignedIn(string username = "admin", UserRole role = UserRole.Admin)
    {
        var user = UserStore.IsSetUp
            ? UserStore.AddUser(username, role, "password1")
            : UserStore.CreateOrganisation("Acme", username, "password1");
        user.MustChangePassword = false;
        Session.Start(user);
        return user;
    }

    /// <summary>A licence that synced just now and is active.</summary>
    protected static void Activated()
    {
        SyncService.State.LicenceKey = "TEST-KEY-00001";
        SyncService.State.Status = LicenceStatus.Active;
        SyncService.State.LastSuccessfulSyncUtc = DateTime.UtcNow;
    }

    /// <summary>Answers the next form (not a message box) that the app itself opens.</summary>
    protected void OnDialog(Action<Form> answer) => _dialogs.Enqueue(answer);

    /// <summary>
    /// One STA thread for every test: Mono's WindowsFormsSynchronizationContext posts through a
    /// control made on the first thread that used it, so that thread has to live on.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Runs the test body on the UI thread, with message boxes and dialogs answered.</summary>
    protected void OnUiThread(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            using var watcher = new System.Windows.Forms.Timer { Interval = 50 };
            watcher.Tick += (_, _) => Watch();
            watcher.Start();
            try { body(); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        if (failure != null) throw new Xunit.Sdk.XunitException("On the UI thread: " + failure);
    }

    private void Watch()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || !_seen.Add(form)) continue;
            if (form.GetType().Name == "MessageBoxForm")
            {
                Messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form));
                var buttons = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
                form.DialogResult = buttons == MessageBoxButtons.YesNo ? YesNoAnswer : DialogResult.OK;
            }
            else if (_dialogs.Count > 0)
            {
                var answer = _dialogs.Dequeue();
                form.BeginInvoke(new Action(() => answer(form)));
            }
        }
    }

    /// <summary>Lets the message loop run until the condition holds.</summary>
    protected static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("The form did not get there in time.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits until one more message box has been shown and closed, and returns its text.</summary>
    protected string NextMessage(Action trigger)
    {
        var count = Messages.Count;
        trigger();
        WaitFor(() => Messages.Count > count);
        return Messages[count];
    }

    protected T Show<T>(T form) where T : Form
    {
        _seen.Add(form);
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>Puts a control on a shown form of its own, as MainForm would.</summary>
    protected T Host<T>(T control) where T : Control
    {
        var form = new Form { Size = new Size(1000, 800) };
        control.Dock = DockStyle.Fill;
        form.Controls.Add(control);
        Show(form);
        return control;
    }

    protected static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    protected static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>The field on the same grid row as the label with this text.</summary>
    protected static T Field<T>(Control root, string label) where T : Control
    {
        var caption = All(root).OfType<Label>().First(l => l.Text == label && l.Parent is TableLayoutPanel);
        var grid = (TableLayoutPanel)caption.Parent;
        return (T)grid.GetControlFromPosition(1, grid.GetRow(caption));
    }

    protected static void Type(Control root, string label, string text) => Field<TextBox>(root, label).Text = text;

    protected static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

    /// <summary>Fills a dialog's fields by label, then presses its button.</summary>
    protected void AnswerDialog(string button, params (string Label, string Text)[] fields) =>
        OnDialog(form =>
        {
            foreach (var (label, text) in fields) Type(form, label, text);
            Click(form, button);
        });

    /// <summary>Answers the next Save dialog with this path.</summary>
    protected void SaveAs(string path) =>
        OnDialog(form =>
        {
            var dialog = form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);
            var fields = typeof(FileDialog);
            ((ComboBox)fields.GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)).Text = path;
            ((Button)fields.GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)).PerformClick();
        });

    protected static string[] Rows(ListView list) =>
        list.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
}
