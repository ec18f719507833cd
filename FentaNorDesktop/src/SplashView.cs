/*
 * Full-window startup splash that fades in, animates a logo, title, subtitle and looping progress
 * bar, then fades out and hides itself once Complete has been called. A 16 ms timer is the only
 * driver: each tick advances the shared phase and opacity fields and invalidates, and OnPaint
 * derives every alpha and position from those two values. Closing needs both Complete and enough
 * elapsed phase, so the splash stays up for a minimum time even if startup finishes early.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace FentaNor.Desktop;

internal sealed class SplashView : Control
{
    /// <summary>
    /// Animation clock advanced 0.045 per tick; it drives the staggered fade-ins and the sweep of
    /// the progress bar.
    /// </summary>
    private float phase;
    /// <summary>
    /// Overall fade level; it can drop slightly below 0 during fade-out, so OnPaint clamps it.
    /// </summary>
    private float opacity;
    private bool closing;
    private bool ready;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    private readonly Image logo = NasWindow.LoadLogo();

    internal SplashView()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(7, 12, 21);
        // At 16 ms per tick, phase reaches 7.2 after 160 ticks (about 2.6 s), fade-in takes about
        // 29 ticks and fade-out from full about 19.
        timer.Tick += (_, _) =>
        {
            phase += 0.045f;
            // Once set, closing never resets, so the fade-out always runs to completion.
            if (ready && phase >= 7.2f) closing = true;
            if (!closing) opacity = Math.Min(1, opacity + 0.035f);
            else opacity -= 0.055f;
            if (opacity <= 0 && closing)
            {
                timer.Stop();
                Visible = false;
            }
            Invalidate();
        };
        timer.Start();
    }

    internal void Complete()
    {
        ready = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(7, 12, 21));

        // Clamping keeps the alpha values passed to Color.FromArgb within 0–255, since opacity can
        // overshoot below zero.
        var alpha = Math.Max(0f, Math.Min(1f, opacity));
        // The logo fades in over phase 0.1–1.1, and the text later over 1.05–1.95; both are scaled
        // by the overall fade.
        var logoAlpha = Math.Max(0f, Math.Min(1f, (phase - 0.1f) / 1.0f)) * alpha;
        var textAlpha = Math.Max(0f, Math.Min(1f, (phase - 1.05f) / 0.9f)) * alpha;
        // Logo is 20% of the shorter side, capped at 112 px; a 400×300 control gives 60.
        var logoSize = (int)Math.Min(112, Math.Min(Width, Height) * 0.20f);
        var blockWidth = logoSize + 196;
        var left = (Width - blockWidth) / 2;
        var centerY = Height / 2 - logoSize / 2 - 36;

        using var tinted = new ImageAttributes();
        // A default ColorMatrix is identity, so setting Matrix33 scales only the logo's alpha
        // channel.
        tinted.SetColorMatrix(new ColorMatrix { Matrix33 = logoAlpha });
        g.DrawImage(logo, new Rectangle(left, centerY, logoSize, logoSize), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, tinted);

        using var font = new Font("Bahnschrift SemiCondensed", 30, FontStyle.Regular);
        using var small = new Font("Segoe UI", 8.5f);
        using var titleBrush = new SolidBrush(Color.FromArgb((int)(235 * logoAlpha), 225, 235, 255));
        using var textBrush = new SolidBrush(Color.FromArgb((int)(205 * textAlpha), 145, 165, 201));
        g.DrawString("FentaNor", font, titleBrush, left + logoSize + 22, centerY + 20);
        g.DrawString("개인 네트워크 저장소", small, textBrush, left + logoSize + 25, centerY + 69);

        var trackY = centerY + logoSize + 38;
        var trackW = 210;
        using (var track = new SolidBrush(Color.FromArgb((int)(textAlpha * 35), 150, 180, 225)))
            g.FillRectangle(track, Width / 2 - trackW / 2, trackY, trackW, 2);
        // The bar sweeps the 210 px track every 4/3 phase units (about 30 ticks); at phase 1 it is
        // 157 px wide.
        var segment = (int)(((phase * 0.75) % 1) * trackW);
        // The gradient rectangle is forced to at least 1 px wide, because a zero-width rectangle
        // is invalid for LinearGradientBrush.
        using (var bar = new LinearGradientBrush(new Rectangle(Width / 2 - trackW / 2, trackY, Math.Max(1, segment), 2), Color.FromArgb((int)(textAlpha * 60), 132, 171, 235), Color.FromArgb((int)(textAlpha * 230), 183, 209, 255), 0f))
            g.FillRectangle(bar, Width / 2 - trackW / 2, trackY, segment, 2);

        using var tiny = new Font("Segoe UI", 7.5f);
        var detail = "보안 연결 준비 중";
        var detailSize = g.MeasureString(detail, tiny);
        using var detailBrush = new SolidBrush(Color.FromArgb((int)(textAlpha * 165), 110, 140, 185));
        g.DrawString(detail, tiny, detailBrush, (Width - detailSize.Width) / 2, trackY + 16);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { timer.Dispose(); logo.Dispose(); }
        base.Dispose(disposing);
    }
}
