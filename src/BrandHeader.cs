/*
 * Draws a dark header panel with two fixed text lines, a thin horizontal rule and, on wide panels,
 * a dot grid and a tilted disk-like drawing at the right. The constructor sets the colors and adds
 * the two labels. OnPaint does all custom drawing in 96-DPI units by scaling the Graphics, so
 * every coordinate is written as at 100% scale. The four static colors are exposed internally.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class BrandHeader : Panel {
    internal static readonly Color Night = Color.FromArgb(16, 30, 42);
    internal static readonly Color Mint = Color.FromArgb(138, 228, 200);
    internal static readonly Color Paper = Color.FromArgb(244, 247, 246);
    internal static readonly Color Ink = Color.FromArgb(20, 40, 49);
    internal BrandHeader() {
        // DoubleBuffered avoids flicker, and ResizeRedraw repaints the whole panel on resize,
        // which the art needs because it is placed from Width and Height.
        DoubleBuffered = true; ResizeRedraw = true; BackColor = Night; Dock = DockStyle.Fill;
        Margin = Padding.Empty; AccessibleName = "brand.example";
        Label top = new Label() { Text = "Recover your files.", AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI", 22f, FontStyle.Bold), Location = new Point(20, 55) };
        // The second label reuses the first label's Font object and sits 36 pixels lower.
        Label lower = new Label() { Text = "Keep them local.", AutoSize = true, ForeColor = Mint, Font = top.Font, Location = new Point(20, 91) };
        Controls.Add(top); Controls.Add(lower);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // At 144 DPI the scale is 1.5, so a 900-pixel-wide panel gives width 600 in drawing units.
        float scale = graphics.DpiX / 96f; graphics.ScaleTransform(scale, scale);
        float width = Width / scale, height = Height / scale;
        using (Pen rule = new Pen(Color.FromArgb(53, 67, 77)))
            graphics.DrawLine(rule, 0, 49, width, 49);
        // Below 530 units only the rule is drawn.
        if (width < 530) return;
        using (SolidBrush dot = new SolidBrush(Color.FromArgb(62, 85, 93)))
            for (int x = (int)width - 216; x < width - 8; x += 13)
                for (int y = 60; y < height - 5; y += 13) graphics.FillEllipse(dot, x, y, 1.6f, 1.6f);
        // The origin moves to 106 units from the right edge, centered in the area below the rule;
        // a height of 150 gives y 99.5. The rotation and squash that follow apply to all shapes
        // below.
        graphics.TranslateTransform(width - 106, (height + 49) / 2f);
        graphics.RotateTransform(-25); graphics.ScaleTransform(.76f, .64f);
        using (Pen outline = new Pen(Color.FromArgb(166, 200, 194), 2f))
        using (LinearGradientBrush body = new LinearGradientBrush(new Rectangle(-48, -52, 96, 104), Color.FromArgb(88, 119, 121), Color.FromArgb(38, 59, 70), 48f))
        using (LinearGradientBrush disc = new LinearGradientBrush(new Rectangle(-39, -45, 78, 78), Color.FromArgb(209, 243, 230), Color.FromArgb(88, 138, 140), 35f))
        using (Pen grooves = new Pen(Color.FromArgb(80, 50, 94, 98)))
        using (SolidBrush white = new SolidBrush(Color.FromArgb(209, 229, 222)))
        using (SolidBrush night = new SolidBrush(Night)) {
            graphics.FillRectangle(body, -48, -52, 96, 104); graphics.DrawRectangle(outline, -48, -52, 96, 104);
            graphics.FillEllipse(disc, -39, -46, 78, 78);
            // The grooves have radii 11 to 35 in steps of 4 and share the center (0, -7) with the
            // disc and the hub.
            for (int ring = 11; ring < 39; ring += 4) graphics.DrawEllipse(grooves, -ring, -7 - ring, 2 * ring, 2 * ring);
            graphics.FillEllipse(night, -7, -14, 14, 14);
            // The arm runs from the hub toward the lower right and ends under the small head
            // circle drawn next.
            graphics.FillPolygon(white, new Point[] { new Point(-10, -11), new Point(4, -4), new Point(37, 33), new Point(29, 40) });
            graphics.FillEllipse(night, 27, 28, 13, 13); graphics.DrawEllipse(outline, 27, 28, 13, 13);
        }
    }
}
