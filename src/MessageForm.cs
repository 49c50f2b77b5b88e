using PelnoMex.Common;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelnoMex.TrayIcon
{
    /// <summary>
    /// The portal's broadcast messages, newest first; in toast style each one is a balloon instead.
    /// </summary>
    public class MessageForm : Form
    {
        private readonly MainForm mainForm;
        private readonly ListView lstMessages;

        public MessageForm(MainForm mainForm)
        {
            this.mainForm = mainForm;
            Text = "Notifications";
            ClientSize = new Size(700, 400);
            StartPosition = FormStartPosition.CenterScreen;
            lstMessages = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                Activation = ItemActivation.OneClick
            };
            lstMessages.Columns.Add("Priority", 80);
            lstMessages.Columns.Add("Subject", 200);
            lstMessages.Columns.Add("Message", 400);
            lstMessages.ItemActivate += lstMessages_ItemActivate;
            var btnClear = new Button
            {
                Text = "Clear all",
                Dock = DockStyle.Bottom
            };
            btnClear.Click += btnClear_Click;
            Controls.Add(lstMessages);
            Controls.Add(btnClear);
            FormClosing += MessageForm_FormClosing;
        }

        public void NewMessage(PartnerBroadcastMessageDto message)
        {
            if (string.Equals(mainForm.MessageStyle, "toast", StringComparison.OrdinalIgnoreCase))
            {
                mainForm.NewWindows10Toast(message);
                return;
            }
            string priority = "Info";
            if (message.Priority == 20 || message.Priority == 30)
            {
                priority = "Error";
            }
            else if (message.Priority == 10)
            {
                priority = "Warning";
            }
            var item = new ListViewItem(new[] { priority, message.Subject, message.Body })
            {
                Tag = message
            };
            lstMessages.Items.Insert(0, item);
            ShowMe();
        }

        public void ClearMessages()
        {
            lstMessages.Items.Clear();
        }

        public void ShowMe()
        {
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
        }

        private void lstMessages_ItemActivate(object sender, EventArgs e)
        {
            foreach (ListViewItem item in lstMessages.SelectedItems)
            {
                var url = ((PartnerBroadcastMessageDto)item.Tag).Url;
                if (!string.IsNullOrEmpty(url))
                {
                    mainForm.NavigateURL(url);
                }
            }
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            mainForm.ClearMessages();
            ClearMessages();
        }

        private void MessageForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
