/*
 * Runs the notification-area icon and its context menu, turning menu clicks into calls on the
 * Watcher it is given. The form itself is never shown. Its handle exists only so other threads can
 * marshal balloon messages onto the thread that built it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using USBENC.Appli;
using USBENC.Common;

namespace USBENC.MyForm
{
    /// <summary>
    /// タスクトレイのアイコンとメニュー。フォーム自体は表示しない
    /// </summary>
    public class TaskTray : Form
    {
        private Watcher watcher;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip menu;
        private ToolStripMenuItem stopItem;

        public TaskTray(Watcher watcher)
        {
            this.watcher = watcher;

            stopItem = new ToolStripMenuItem("監視の停止");
            ToolStripMenuItem checkItem = new ToolStripMenuItem("ファイル監視");
            checkItem.CheckOnClick = true;
            checkItem.Checked = true;
            // CheckOnClick flips Checked before CheckedChanged fires, so the Watcher gets the new
            // state; the first click sends false.
            checkItem.CheckedChanged += delegate { watcher.SetCheckState(checkItem.Checked); };

            menu = new ContextMenuStrip();
            menu.Items.Add(stopItem);
            menu.Items.Add("監視の再確認", null, delegate { watcher.ReWatch(); });
            menu.Items.Add(checkItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終了", null, delegate
            {
                // Environment.Exit skips disposal, so the icon is hidden first to keep it from
                // lingering in the tray.
                notifyIcon.Visible = false;
                Environment.Exit(0);
            });
            menu.Opening += menu_Opening;

            // アイコンの絵はないため、システムの既定アイコンを使う
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = SystemIcons.Application;
            notifyIcon.Text = Util.sAppliTitle;
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.Visible = true;

            // 別スレッドからの ShowBalloon をこのスレッドへ回すため、ハンドルを作っておく
            CreateHandle();
        }

        /// <summary>
        /// メニューを開くとき、監視中のドライブを[監視の停止]に並べる
        /// </summary>
        private void menu_Opening(Object sender, EventArgs e)
        {
            // The submenu is rebuilt each time the menu opens, so it lists the drives being
            // watched at that moment; a null list leaves it empty.
            stopItem.DropDownItems.Clear();
            if (Watcher.GetWatchDriveList() == null)
            {
                return;
            }
            foreach (FileSystemWatcher fsw in Watcher.GetWatchDriveList().ToArray())
            {
                String path = fsw.Path;
                // path is a fresh local on each pass, so each item's handler stops its own drive.
                stopItem.DropDownItems.Add(path, null, delegate { watcher.StopWatch(path); });
            }
        }

        /// <summary>
        /// バルーンを表示する
        /// </summary>
        public void ShowBalloon(String title, String text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<String, String>(ShowBalloon), title, text);
                return;
            }
            notifyIcon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
        }
    }
}
