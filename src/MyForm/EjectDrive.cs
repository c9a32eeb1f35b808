/*
 * Shows a small topmost tool window that names a drive and says it can be removed, and sends
 * clicks on it to a handler the caller supplies.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USBENC.MyForm
{
    /// <summary>
    /// 監視を停止したリムーバブルドライブの取り外し待ちウィンドウ。Text はドライブ名
    /// </summary>
    public class EjectDrive : Form
    {
        public EjectDrive(String sDrive, int count)
        {
            Text = sDrive;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(260, 60);
            // 複数のウィンドウが重ならないよう、画面右下から順に上へ並べる
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            // Width and Height are the outer size once ClientSize is set; with count 2 the
            // window's top edge sits three window heights above the bottom of the work area.
            Location = new Point(area.Right - Width, area.Bottom - Height * (count + 1));

            Label label = new Label();
            label.Text = sDrive + " を取り外せます。\nクリックすると監視を再開します。";
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);
        }

        /// <summary>
        /// フォームとその子コントロールのクリックにハンドラをつなぐ
        /// </summary>
        public void SetClickEvent(EventHandler handler)
        {
            Click += handler;
            // Only the controls present at this moment are wired, so call this after the
            // constructor; a click on the label does not reach the form's own Click.
            foreach (Control control in Controls)
            {
                control.Click += handler;
            }
        }
    }
}
