/*
 * Paints a circular avatar showing initials, with a small status dot in the lower-right corner.
 * All colours come from ApplyTheme, which picks a dark or light palette, takes the dot colour from
 * PresenceRowControl.PresenceColor for the status string, and calls Invalidate to repaint. Until
 * ApplyTheme runs, the avatar and dot colours are still default values. OnPaint fills the circle,
 * centres the initials in it, and then draws the ringed dot over its edge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    internal sealed class InitialsAvatarControl : Control
    {
        private readonly string _initials;
        private readonly string _status;
        private Color _avatarColor;
        private Color _statusColor;

        internal InitialsAvatarControl(string initials, string status)
        {
            _initials = initials;
            _status = status;
            // Double buffering keeps the stacked ellipse, text and dot drawing from flickering
            // when the control is repainted.
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            TabStop = false;
        }

        internal void ApplyTheme(bool dark, Color surroundingColor)
        {
            // BackColor takes the surrounding colour so the square corners blend in; OnPaint also
            // uses it for the ring around the status dot.
            BackColor = surroundingColor;
            ForeColor = dark
                ? Color.FromArgb(220, 227, 235)
                : Color.FromArgb(22, 39, 58);
            _avatarColor = dark
                ? Color.FromArgb(37, 62, 89)
                : Color.FromArgb(199, 216, 231);
            _statusColor = PresenceRowControl.PresenceColor(
                _status,
                dark);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            eventArgs.Graphics.SmoothingMode =
                SmoothingMode.AntiAlias;
            // The circle is inset by one pixel with its size reduced by four; a 32×32 control gets
            // a circle at (1,1) sized 28×28. Math.Max keeps very small controls at a size of at
            // least 1.
            var avatarRectangle = new Rectangle(
                1,
                1,
                Math.Max(1, Width - 4),
                Math.Max(1, Height - 4));
            using (var background = new SolidBrush(_avatarColor))
            {
                eventArgs.Graphics.FillEllipse(
                    background,
                    avatarRectangle);
            }
            using (var textBrush = new SolidBrush(ForeColor))
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                eventArgs.Graphics.DrawString(
                    _initials,
                    Font,
                    textBrush,
                    avatarRectangle,
                    format);
            }
            const int dotSize = 9;
            // A fixed 9-pixel dot is placed one pixel from the bottom-right corner; on a 32×32
            // control it starts at (22,22) and overlaps the circle's edge.
            var dotRectangle = new Rectangle(
                Width - dotSize - 1,
                Height - dotSize - 1,
                dotSize,
                dotSize);
            // The 2-pixel ring is drawn first and the fill then covers its inner half, which
            // leaves a thin band in the background colour that separates the dot from the circle.
            using (var border = new Pen(BackColor, 2))
            using (var dot = new SolidBrush(_statusColor))
            {
                eventArgs.Graphics.DrawEllipse(border, dotRectangle);
                eventArgs.Graphics.FillEllipse(dot, dotRectangle);
            }
        }
    }
}
