/*
 * Full-window status panel, hidden until ShowStatus sets its heading and message and makes it
 * visible. It shows them above an indeterminate marquee bar, all stacked in a fixed box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FentaNor.Desktop;

internal sealed class UpdateView : UserControl
{
    private readonly Label title = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(225, 235, 255), Font = new Font("Segoe UI Semibold", 20), Height = 42, Dock = DockStyle.Top };
    private readonly Label detail = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(145, 165, 201), Font = new Font("Segoe UI", 10), Height = 32, Dock = DockStyle.Top };
    private readonly ProgressBar progress = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 22, Height = 3, Dock = DockStyle.Top }; 

    internal UpdateView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(7, 12, 21);
        Visible = false;
        // Top-docked children stack in reverse add order, so the title sits on top, the detail
        // below it, and the progress bar last.
        var box = new Panel { Width = 460, Height = 120, BackColor = Color.Transparent };
        box.Controls.Add(progress);
        box.Controls.Add(detail);
        box.Controls.Add(title);
        Controls.Add(box);
        // The box is only re-centred when this control is resized, so it stays at 0,0 until the
        // first Resize.
        Resize += (_, _) =>
        {
            box.Left = (Width - box.Width) / 2;
            box.Top = (Height - box.Height) / 2;
        };
    }

    internal void ShowStatus(string heading, string message)
    {
        title.Text = heading;
        detail.Text = message;
        Visible = true;
    }
}
