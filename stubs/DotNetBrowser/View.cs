// Stand-in for the DotNetBrowser Chromium engine (not served here; see README): the WinForms view.
// It renders no page: it paints the page's title and address.
using DotNetBrowser.Browser;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DotNetBrowser.WinForms
{
    public class BrowserView : Control
    {
        private IBrowser browser;

        public BrowserView()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public void InitializeFrom(IBrowser browser)
        {
            this.browser = browser;
            browser.TitleChanged += (sender, e) =>
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(Invalidate));
                }
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (browser != null)
            {
                using (var font = new Font(Font.FontFamily, 20, FontStyle.Bold))
                {
                    e.Graphics.DrawString(browser.Title, font, Brushes.Black, 20, 20);
                }
                e.Graphics.DrawString(browser.Url, Font, Brushes.Gray, 22, 60);
            }
        }
    }
}
