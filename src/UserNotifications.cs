/*
 * Shows the alarm of a watched device: NotifyDialog returns at once, and at the given time a small
 * window with the title and the text appears, which the user closes.
 */
using System;
using System.Windows.Forms;

namespace UserNotifications
{
    public class UserNotifications
    {
        public static void NotifyDialog(string title, string text, DateTime time)
        {
            Form dialog = new Form();
            dialog.Text = title;
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            dialog.Controls.Add(label);

            Timer timer = new Timer();
            timer.Interval = Math.Max(1, (int)(time - DateTime.Now).TotalMilliseconds);
            timer.Tick += delegate(object sender, EventArgs e)
            {
                if (DateTime.Now < time)
                {
                    return;
                }
                timer.Dispose();
                dialog.Show();
            };
            timer.Enabled = true;
        }
    }
}
