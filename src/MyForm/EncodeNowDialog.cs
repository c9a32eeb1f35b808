/*
 * Shows a topmost notice, kept out of the taskbar, that encryption is running; any thread can show
 * or hide it through SetShow.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USBENC.MyForm
{
    /// <summary>
    /// 暗号化中であることを知らせる最前面のウィンドウ
    /// </summary>
    public class EncodeNowDialog : Form
    {
        public EncodeNowDialog()
        {
            Text = "USBENC+";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(280, 60);
            TopMost = true;
            ShowInTaskbar = false;
            Label label = new Label();
            label.Text = "ファイルを暗号化しています。";
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);

            // 別スレッドからの SetShow をこのスレッドへ回すため、ハンドルを作っておく
            CreateHandle();
        }

        /// <summary>
        /// 表示・非表示を切り替える
        /// </summary>
        public void SetShow(bool isShow)
        {
            // When the window is already in the asked state, returning here avoids queuing a call
            // that would change nothing.
            if (Visible == isShow)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke only queues the call, so SetShow returns before the window changes;
                // a caller that needs the new state must wait for it, as the form tests do by
                // polling IsOpen.
                BeginInvoke(new Action<bool>(SetShow), isShow);
                return;
            }
            Visible = isShow;
        }

        /// <summary>
        /// 表示中か
        /// </summary>
        public bool IsOpen()
        {
            return Visible;
        }
    }
}
