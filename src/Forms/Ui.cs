/*
 * Static helpers that build the shared look of the tabs: fonts, a lazily loaded app icon,
 * two-column grids filled by Row and Span, button flows, hint labels, docked group boxes and
 * warning or information message boxes titled "DirectPay". Grid must create a panel before Row or
 * Span add to it, since both append a new auto-sized row by bumping RowCount.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DirectPay.Forms;

/// <summary>
/// Shared layout and styling helpers so all tabs look the same.
/// </summary>
internal static class Ui
{
    private static Icon? _appIcon;
    /// <summary>
    /// Set on first access, before loading is tried, so a failed load is not retried and later
    /// reads return the cached null.
    /// </summary>
    private static bool _iconLoaded;

    /// <summary>The application icon, taken from the executable once, or null if it can't be loaded.</summary>
    public static Icon? AppIcon
    {
        get
        {
            if (_iconLoaded) return _appIcon;

            _iconLoaded = true;

            try
            {
                _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception ex) when (ex is ArgumentException or System.IO.IOException)
            {
                _appIcon = null;
            }

            return _appIcon;
        }
    }
    public static readonly Font BaseFont = new("Segoe UI", 10f);
    public static readonly Font HeaderFont = new("Segoe UI Semibold", 13f);
    public static readonly Font HintFont = new("Segoe UI", 8.5f);

    /// <summary>A two-column grid for label/field rows, which wraps cleanly and scales with DPI.</summary>
    public static TableLayoutPanel Grid(int labelWidth = 170, int? fieldWidth = null)
    {
        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = new Padding(4),
        };

        // The label column has a fixed pixel width; the field column fills the remaining width
        // unless fieldWidth fixes it too.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
        grid.ColumnStyles.Add(
            fieldWidth is null
                ? new ColumnStyle(SizeType.Percent, 100f)
                : new ColumnStyle(SizeType.Absolute, fieldWidth.Value));

        return grid;
    }

    /// <summary>Adds a label + field row to a grid created by <see cref="Grid"/>.</summary>
    public static void Row(TableLayoutPanel grid, string label, Control field)
    {
        // The post-increment returns the old count as the new row index, so on an empty grid the
        // first row is 0 and RowCount becomes 1.
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var lbl = new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 3, 3),
        };

        // Text boxes anchor to both sides so they stretch with the field column; other controls
        // keep their own width at the left.
        field.Anchor = field is TextBox ? AnchorStyles.Left | AnchorStyles.Right : AnchorStyles.Left;
        field.Margin = new Padding(3, 4, 3, 4);

        grid.Controls.Add(lbl, 0, row);
        grid.Controls.Add(field, 1, row);
    }

    /// <summary>Adds a full-width control to a grid.</summary>
    public static void Span(TableLayoutPanel grid, Control control)
    {
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(control, 0, row);
        // Spanning both columns lets hints and link panels use the full grid width.
        grid.SetColumnSpan(control, 2);
    }

    public static FlowLayoutPanel Flow(params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
        };

        panel.Controls.AddRange(controls);
        return panel;
    }

    public static Button Button(string text, EventHandler onClick, int width = 120)
    {
        var button = new Button
        {
            Text = text,
            Width = width,
            Height = 32,
            Margin = new Padding(3),
        };

        button.Click += onClick;
        return button;
    }

    public static Label Hint(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Font = HintFont,
            Margin = new Padding(3, 0, 3, 6),
        };
    }

    public static GroupBox Group(string title, Control content)
    {
        var group = new GroupBox
        {
            Text = title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
            Margin = new Padding(0, 0, 0, 10),
        };

        // Docking the content top inside the auto-sizing group lets the group grow and shrink with
        // its grid.
        content.Dock = DockStyle.Top;
        group.Controls.Add(content);
        return group;
    }

    public static void Error(IWin32Window? owner, string message)
    {
        MessageBox.Show(owner, message, "DirectPay", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public static void Info(IWin32Window? owner, string message)
    {
        MessageBox.Show(owner, message, "DirectPay", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
