using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace PelnoMex.TrayIcon
{
    /// <summary>
    /// Shows the frozen screen full-screen; the user drags the region to keep, Esc cancels.
    /// </summary>
    public class CaptureForm : Form
    {
        private Bitmap screen;
        private Image currentImage;
        private Point start;
        private Rectangle selection;
        private bool isSelecting;

        public CaptureForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
        }

        /// <summary>
        /// Lets the user select a region of the screen (modal).
        /// </summary>
        public void InvokeDialog()
        {
            currentImage = null;
            selection = Rectangle.Empty;
            var bounds = SystemInformation.VirtualScreen;
            screen?.Dispose();
            screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(screen))
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            Bounds = bounds;
            ShowDialog();
        }

        /// <summary>
        /// The selected region; null when the selection was cancelled.
        /// </summary>
        public Image GetCurrentImage()
        {
            return currentImage;
        }

        /// <summary>
        /// File > Screen Capture: the selected region goes to the clipboard.
        /// </summary>
        public void Invoke()
        {
            InvokeDialog();
            if (currentImage != null)
            {
                Clipboard.SetImage(currentImage);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            start = e.Location;
            selection = Rectangle.Empty;
            isSelecting = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (isSelecting)
            {
                selection = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
                selection.Intersect(new Rectangle(Point.Empty, screen.Size));
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            OnMouseMove(e);
            isSelecting = false;
            if (selection.Width > 0 && selection.Height > 0)
            {
                currentImage = screen.Clone(selection, screen.PixelFormat);
                DialogResult = DialogResult.OK;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImage(screen, Point.Empty);
            if (selection.Width > 0 && selection.Height > 0)
            {
                using (var pen = new Pen(Color.Red, 2))
                {
                    e.Graphics.DrawRectangle(pen, selection);
                }
            }
        }
    }
}
