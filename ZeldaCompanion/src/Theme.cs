using System.Drawing.Drawing2D;

namespace ZeldaCompanion;

/// <summary>
/// The launcher's dark look: Ink text on Canvas, Rail behind the side bar and footer, Surface
/// behind panels, Gold for accents and Danger for errors.
/// </summary>
internal static class Theme
{
    public static readonly Color Canvas = Color.FromArgb(20, 22, 27), Rail = Color.FromArgb(13, 15, 19), Surface = Color.FromArgb(32, 36, 43),
        Line = Color.FromArgb(54, 59, 69), Ink = Color.FromArgb(236, 238, 242), Muted = Color.FromArgb(158, 165, 177),
        Gold = Color.FromArgb(232, 186, 78), Danger = Color.FromArgb(240, 110, 98);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style, GraphicsUnit.Point);

    public static Label Text(string text, float size, Color? color = null, FontStyle style = FontStyle.Regular) =>
        new() { Text = text, AutoSize = true, UseMnemonic = false, Font = Font(size, style), ForeColor = color ?? Ink, BackColor = Color.Transparent };

    public static ActionButton Button(string text, bool primary, int width) => new() { Text = text, Primary = primary, Width = width };

    public static CheckBox Check(string text, bool @checked) =>
        new() { Text = text, Checked = @checked, AutoSize = true, UseMnemonic = false, Font = Font(11), ForeColor = Ink, BackColor = Color.Transparent };

    public static ComboBox Combo(int width) =>
        new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, FlatStyle = FlatStyle.Flat, Font = Font(11), BackColor = Rail, ForeColor = Ink };

    /// <summary>
    /// The text box inside a panel of the given width that draws the field's background.
    /// </summary>
    public static Panel Field(TextBox box, int width)
    {
        box.BorderStyle = BorderStyle.None; box.BackColor = Rail; box.ForeColor = Ink; box.Font = Font(11); box.Dock = DockStyle.Fill;
        var panel = new Panel { Width = width, Height = 36, Padding = new(10, 8, 10, 4), BackColor = Rail };
        panel.Controls.Add(box);
        return panel;
    }

    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty, BackColor = Color.Transparent };
        foreach (var control in controls) control.Margin = new(0, 0, 12, 0);
        row.Controls.AddRange(controls);
        return row;
    }
}

/// <summary>
/// A flat button that paints itself: Primary is filled Gold, Navigation is a side-bar entry, and
/// Selected marks the page or choice shown.
/// </summary>
internal sealed class ActionButton : Button
{
    public bool Primary { get; set; }
    public bool Navigation { get; set; }
    public bool Selected { get; set; }

    public ActionButton()
    {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Height = 40; Font = Theme.Font(11, FontStyle.Bold); Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var back = Primary ? Theme.Gold : Navigation ? (Selected ? Theme.Surface : Theme.Rail) : Selected ? Theme.Surface : Theme.Canvas;
        var fore = !Enabled ? Theme.Muted : Primary ? Theme.Canvas : Selected ? Theme.Gold : Theme.Ink;
        if (!Enabled && Primary) back = Theme.Line;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(back)) e.Graphics.FillRectangle(fill, ClientRectangle);
        if (Navigation && Selected) using (var bar = new SolidBrush(Theme.Gold)) e.Graphics.FillRectangle(bar, 0, 8, 4, Height - 16);
        else if (!Primary && !Navigation) using (var border = new Pen(Selected ? Theme.Gold : Theme.Line)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | (Navigation ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(e.Graphics, Text, Font, Navigation ? new Rectangle(16, 0, Width - 16, Height) : ClientRectangle, fore, flags);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
    }
}

/// <summary>
/// A one-column table, docked to the top and sized to its rows; Add puts the next row below.
/// </summary>
internal sealed class PageColumn : TableLayoutPanel
{
    public PageColumn()
    {
        ColumnCount = 1; Dock = DockStyle.Top; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Margin = Padding.Empty; BackColor = Color.Transparent;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    }

    /// <summary>
    /// An undocked column (a labeled field in a row) keeps the width of its content rather than
    /// the width on offer.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) => base.GetPreferredSize(Dock == DockStyle.None ? Size.Empty : proposedSize);

    /// <summary>
    /// Adds control as the next row with gap pixels below it. In a docked column, plain panels and
    /// multi-line text boxes stretch to its width; everything else keeps its own size.
    /// </summary>
    public void Add(Control control, int gap = 0)
    {
        control.Margin = new(0, 0, 0, gap);
        if (Dock != DockStyle.None && control is Panel and not TableLayoutPanel and not FlowLayoutPanel || control is TextBox { Multiline: true }) control.Dock = DockStyle.Top;
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(control, 0, RowCount++);
    }
}
