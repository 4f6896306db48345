/*
 * Builds the tab where a user fills in a payment request, validates it, sends it through
 * FireClient and shows the resulting link and its QR code. ReloadSettings decides whether a client
 * exists. That in turn enables the Generate and Refresh buttons and starts LoadAccountsAsync to
 * fill the account list. OnGenerate reads the selected account and the form fields and sends the
 * request. It then records the request in the history store and audit log, remembers the account
 * for next time, and raises PaymentCreated. The settings and client fields are shared by all these
 * steps and replaced together on every ReloadSettings.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using DirectPay.Services;
using QRCoder;

namespace DirectPay.Forms;

sealed partial class GeneratePaymentTab : UserControl
{
    /// <summary>
    /// Replaced by ReloadSettings; LastIcan is written back to it and saved after each successful
    /// request.
    /// </summary>
    FireSettings _settings;
    /// <summary>
    /// Null whenever the settings are incomplete; each network path checks it first and returns
    /// without doing anything.
    /// </summary>
    FireClient? _client;

    public bool HasCredentials => _settings.IsComplete;
    public event EventHandler? PaymentCreated;

    // Only letters, numbers, spaces and full stops.
    private static Regex SafeDescription() => new(@"^[A-Za-z0-9 .]+$");

    readonly Label _notice;
    readonly ComboBox _account;
    readonly NumericUpDown _amount;
    readonly TextBox _myRef, _description, _returnUrl;
    readonly NumericUpDown _maxPayments;
    readonly CheckBox _useExpiry;
    readonly DateTimePicker _expiry;
    readonly Button _refreshButton, _generateButton, _copyButton, _openButton;
    readonly TextBox _link;
    readonly PictureBox _qr;

    public GeneratePaymentTab()
    {
        _settings = SettingsStore.Load();

        _notice = new Label
        {
            AutoSize = true,
            ForeColor = Color.DarkRed,
            Margin = new Padding(3, 0, 3, 8),
        };

        _account = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };

        _amount = new NumericUpDown
        {
            DecimalPlaces = 2, Minimum = 0.01m, Maximum = 1_000_000m, Value = 10m,
            ThousandsSeparator = true, Width = 160,
        };
        _myRef = new TextBox { MaxLength = 100 };
        // The length limit is enforced here by the box itself, while the allowed characters are
        // checked separately in OnGenerate.
        _description = new TextBox { MaxLength = 18 };
        _maxPayments = new NumericUpDown { Minimum = 1, Maximum = 10_000, Value = 1, Width = 100 };

        _useExpiry = new CheckBox
        {
            Text = "Expires", AutoSize = true, Margin = new Padding(0, 6, 8, 0),
        };
        _expiry = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd MMM yyyy  HH:mm", Width = 200, Enabled = false,
        };

        _returnUrl = new TextBox { PlaceholderText = "Optional, e.g. https://yoursite.com/thanks" };

        _link = new TextBox { ReadOnly = true, Width = 360 };
        _qr = new PictureBox { Size = new Size(170, 170), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };

        AutoScroll = true;
        var bottom = Ui.Grid(170);

        var form = Ui.Grid(170);
        Ui.Span(form, _notice);
        var intro = Ui.Hint($"Requests are created in your organisation's own Fire account. Your customer pays through Fire's open banking service and funds settle directly into your Fire account. {Vendor.Name} provides this software only and never handles the money.");
        intro.MaximumSize = new Size(700, 0);
        Ui.Span(form, intro);

        _refreshButton = Ui.Button("Refresh", async (_, _) => await LoadAccountsAsync(), 90);
        Ui.Row(form, "Pay into account", Ui.Flow(_account, _refreshButton));
        Ui.Row(form, "Amount", _amount);
        Ui.Row(form, "Your reference", _myRef);
        Ui.Row(form, "", Ui.Hint("Internal only. Shows in your Fire transactions."));
        Ui.Row(form, "Description for payer", _description);
        Ui.Row(form, "", Ui.Hint("Max 18 characters: letters, numbers, spaces, full stops."));
        Ui.Row(form, "Max number of payments", _maxPayments);
        // The expiry starts seven days ahead and stays disabled until the checkbox is ticked;
        // OnGenerate ignores its value while the box is unticked.
        _expiry.Value = DateTime.Now.AddDays(7);
        _useExpiry.CheckedChanged += (_, _) => _expiry.Enabled = _useExpiry.Checked;
        Ui.Row(form, "Expiry", Ui.Flow(_useExpiry, _expiry));
        Ui.Row(form, "Return URL", _returnUrl);

        _generateButton = Ui.Button("Generate payment request", OnGenerate, 230);
        _generateButton.Font = new Font(Ui.BaseFont, FontStyle.Bold);
        Ui.Row(form, "", Ui.Flow(_generateButton));

        _copyButton = Ui.Button("Copy", (_, _) => CopyLink(), 80);
        _openButton = Ui.Button("Open", (_, _) => OpenLink(_link.Text), 80);
        _copyButton.Enabled = _openButton.Enabled = false;
        Ui.Row(bottom, "Payment link", Ui.Flow(_link, _copyButton, _openButton));
        Ui.Row(bottom, "QR code", _qr);

        Controls.Add(Ui.Group("Result", bottom));
        Controls.Add(Ui.Group("New payment request", form));
        // Runs last because it sets the notice and the Generate and Refresh buttons, which must
        // already exist by then.
        ReloadSettings();
    }

    /// <summary>
    /// Called at construction and whenever settings may have changed. It rebuilds the client from
    /// the stored settings and shows the notice only while credentials are incomplete, worded by
    /// whether the session is an admin. It then either starts an account load or empties the list.
    /// </summary>
    public void ReloadSettings()
    {
        _settings = SettingsStore.Load();
        _client = _settings.IsComplete ? new FireClient(_settings) : null;

        _notice.Text = Session.IsAdmin
            ? "Add your Fire API credentials in the Settings tab first."
            : "The Fire API credentials haven't been set up yet. Ask your Admin to add them.";
        _notice.Visible = !_settings.IsComplete;
        _generateButton.Enabled = _refreshButton.Enabled = _settings.IsComplete;

        // The load is not awaited; its expected network errors are caught inside
        // LoadAccountsAsync.
        if (_client != null) _ = LoadAccountsAsync();
        else _account.Items.Clear();
    }

    /// <summary>
    /// Fills the account list with FireAccount objects. While loading, and after an empty result or
    /// a failure, the list holds a single placeholder string instead. OnGenerate rejects that
    /// placeholder because it is not a FireAccount.
    /// </summary>
    async Task LoadAccountsAsync()
    {
        if (_client == null) return;
        // Disabling Refresh keeps a second load from interleaving with this one.
        _refreshButton.Enabled = false;
        _account.Items.Clear();
        _account.Items.Add("Loading accounts...");
        _account.SelectedIndex = 0;
        try
        {
            var accounts = await _client.GetAccountsAsync();
            _account.Items.Clear();
            foreach (var a in accounts) _account.Items.Add(a);

            if (accounts.Count == 0)
            {
                _account.Items.Add("No EUR or GBP accounts found");
                _account.SelectedIndex = 0;
                return;
            }
            // Pre-select the account used last time, otherwise the first one.
            var last = accounts.FindIndex(a => a.Ican == _settings.LastIcan);
            _account.SelectedIndex = last >= 0 ? last : 0;
        }
        catch (Exception ex) when (ex is FireApiException or HttpRequestException or TaskCanceledException)
        {
            _account.Items.Clear();
            _account.Items.Add("Couldn't load accounts - click Refresh");
            _account.SelectedIndex = 0;
            Ui.Error(FindForm() ?? (IWin32Window)this, FriendlyMessage(ex));
        }
        finally
        {
            // Re-enabled only if a client still exists, since settings may have been reloaded as
            // incomplete during the await.
            _refreshButton.Enabled = _client != null;
        }
    }

    /// <summary>
    /// Validation runs in order and stops at the first problem, showing an error before any network
    /// call, so only a fully valid form reaches the API.
    /// </summary>
    async void OnGenerate(object? sender, EventArgs e)
    {
        if (_client == null) return;
        var owner = FindForm();

        if (_account.SelectedItem is not FireAccount account)
        {
            Ui.Error(owner, "Choose the account to be paid into. Click Refresh if the list is empty.");
            return;
        }

        var myRef = _myRef.Text.Trim();
        var description = _description.Text.Trim();
        var returnUrl = _returnUrl.Text.Trim();

        if (myRef.Length == 0) { Ui.Error(owner, "Enter your reference."); _myRef.Focus(); return; }
        if (description.Length == 0) { Ui.Error(owner, "Enter a description for the payer."); _description.Focus(); return; }
        if (!SafeDescription().IsMatch(description))
        {
            Ui.Error(owner, "The payer description can only contain letters, numbers, spaces and full stops.");
            _description.Focus();
            return;
        }
        // An empty URL is allowed and later sent as null. Otherwise it must parse as absolute with
        // the https scheme, so a plain http address or a relative path is rejected.
        if (returnUrl.Length > 0 &&
            (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps))
        {
            Ui.Error(owner, "The return URL must be a full https:// address, or leave it empty.");
            return;
        }
        // Compared in local time here; the value is converted to UTC only when the request is
        // built.
        if (_useExpiry.Checked && _expiry.Value <= DateTime.Now)
        {
            Ui.Error(owner, "The expiry must be in the future.");
            return;
        }

        var amount = _amount.Value;
        // Amount is sent in minor units: 12.34 becomes 1234, and a midpoint such as 0.125 would
        // give 12.5 and round away from zero to 13. Expiry is sent as a UTC timestamp with
        // milliseconds and a Z suffix.
        var request = new NewPaymentRequest
        {
            IcanTo = account.Ican,
            Currency = account.Currency,
            Amount = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero),
            MyRef = myRef,
            Description = description,
            MaxNumberPayments = (int)_maxPayments.Value,
            Expiry = _useExpiry.Checked ? _expiry.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : null,
            ReturnUrl = returnUrl.Length > 0 ? returnUrl : null,
        };

        // Built before the call so both the success and the failure audit entries carry the same
        // description.
        var summary = $"{amount:N2} {account.Currency} into ICAN {account.Ican}, ref \"{myRef}\"";
        // Disabled to prevent double submission; the finally block re-enables it whatever the
        // outcome.
        _generateButton.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var code = await _client.CreatePaymentRequestAsync(request);
            var link = FireClient.LinkFor(code);

            // The new request is stored with the initial status Not opened.
            HistoryStore.Add(new HistoryItem
            {
                CreatedAt = DateTime.Now,
                CreatedBy = Session.Username,
                Code = code,
                Link = link,
                Amount = amount,
                Currency = account.Currency,
                MyRef = myRef,
                Description = description,
                MaxPayments = (int)_maxPayments.Value,
                Status = "Not opened",
            });
            AuditLog.Write("Payment request created", summary + ", code " + code);

            // Saving the chosen account lets the next LoadAccountsAsync pre-select it.
            _settings.LastIcan = account.Ican;
            SettingsStore.Save(_settings);

            ShowResult(link);
            PaymentCreated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is FireApiException or HttpRequestException or TaskCanceledException)
        {
            var message = FriendlyMessage(ex);
            // Only the first line of the message goes into the audit log.
            AuditLog.Write("Payment request failed", summary + ": " + message.Split('\n')[0]);
            Ui.Error(owner, message);
        }
        finally
        {
            _generateButton.Enabled = true;
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The previous QR image is disposed only after the new one is assigned, so the PictureBox
    /// never holds a disposed bitmap.
    /// </summary>
    void ShowResult(string link)
    {
        _link.Text = link;
        _copyButton.Enabled = _openButton.Enabled = true;
        var old = _qr.Image;
        _qr.Image = QrImage(link);
        old?.Dispose();
    }

    // The QR code is the same payment link, rendered locally (never sent anywhere).
    public static Bitmap QrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level M; GetGraphic(10) draws each module 10 pixels wide.
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        using var stream = new MemoryStream(png.GetGraphic(10));
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the result from the stream, which Image.FromStream
        // needs kept open for the image's lifetime. The copy survives the using blocks disposing
        // the stream and image.
        return new Bitmap(image);
    }

    void CopyLink()
    {
        // Does nothing before a link has been generated.
        if (_link.Text.Length == 0) return;
        Clipboard.SetText(_link.Text);
        Ui.Info(FindForm(), "Payment link copied. Paste it into an email, WhatsApp or SMS to your customer.");
    }

    // Only ever open links on Fire's own payment domain.
    public static void OpenLink(string link)
    {
        // Ordinal prefix match, so any other scheme or host is silently ignored. UseShellExecute
        // is needed for the URL to open in the default browser.
        if (link.StartsWith("https://payments.fire.com/", StringComparison.Ordinal))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
    }

    /// <summary>
    /// A TaskCanceledException is treated as a timeout; any other exception shows its own message.
    /// HistoryTab reuses this for its errors too.
    /// </summary>
    public static string FriendlyMessage(Exception ex) =>
        ex is TaskCanceledException
            ? "Fire didn't respond in time. Check your internet connection."
            : ex.Message;
}
