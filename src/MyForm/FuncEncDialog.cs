/*
 * A modal, topmost question that shows a new file's path. Each of its four buttons closes it with
 * the DialogResult the caller reads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USBENC.MyForm
{
    /// <summary>
    /// 新しいファイルを暗号化するか尋ねるダイアログ。
    /// OK: このファイルを暗号化、Yes: すべて暗号化、No: すべて暗号化しない、Cancel: このファイルを暗号化しない
    /// </summary>
    public class FuncEncDialog : Form
    {
        public FuncEncDialog(String sFilePath)
        {
            Text = "USBENC+";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(480, 130);

            Label label = new Label();
            label.Text = "新しいファイルを検知しました。暗号化しますか？\n" + sFilePath;
            label.SetBounds(10, 10, 460, 70);
            Controls.Add(label);

            AddButton("暗号化する", DialogResult.OK, 0);
            AddButton("すべて暗号化", DialogResult.Yes, 1);
            AddButton("すべて暗号化しない", DialogResult.No, 2);
            // Making this the CancelButton maps Esc to Cancel, and closing the window any other
            // way also returns Cancel.
            CancelButton = AddButton("暗号化しない", DialogResult.Cancel, 3);
        }

        private Button AddButton(String text, DialogResult result, int index)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            // Buttons are 110 pixels wide at 117-pixel steps, so x runs 10, 127, 244 and 361, and
            // the last ends at 471, inside the 480-wide client area.
            button.SetBounds(10 + index * 117, 90, 110, 28);
            Controls.Add(button);
            return button;
        }
    }
}
