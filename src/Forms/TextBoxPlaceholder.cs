namespace DirectPay.Forms;

/// <summary>
/// TextBox.PlaceholderText, which Windows Forms on .NET Framework 4.8 lacks: a grey hint shown
/// inside the box while it is empty. The hint is a label of its own, so Text stays empty.
/// </summary>
internal static class TextBoxPlaceholder
{
    private const string HintName = "PlaceholderText";

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => box.Controls[HintName]?.Text ?? "";
            set
            {
                if (box.Controls[HintName] is not { } hint)
                {
                    hint = new Label
                    {
                        Name = HintName,
                        AutoSize = true,
                        Location = new Point(1, 1),
                        ForeColor = SystemColors.GrayText,
                        Cursor = Cursors.IBeam,
                    };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.Text.Length == 0;
                    box.Controls.Add(hint);
                }
                hint.Text = value;
            }
        }
    }
}
