/*
 * Exercises the tray menu, the eject window, the encrypt question and the progress window.
 * NewWatcher fills only the collections the handlers touch. The tests then read Watcher's private
 * fields by reflection to see what each click changed.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using USBENC.Appli;
using USBENC.MyForm;
using Xunit;

namespace USBENCPlus.Tests
{
    /// <summary>
    /// The forms of USBENC.MyForm, joined to a Watcher whose constructor (which blocks in the
    /// message loop) is not run.
    /// </summary>
    public class FormTests
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so one flag set finds any
        /// field or method.
        /// </summary>
        private const BindingFlags ALL = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        private static Object Field(Object target, String name)
        {
            return target.GetType().GetField(name, ALL).GetValue(target);
        }

        private static Watcher NewWatcher()
        {
            Watcher watcher = (Watcher)FormatterServices.GetUninitializedObject(typeof(Watcher));
            typeof(Watcher).GetField("_NoLook", ALL).SetValue(watcher, new ArrayList());
            typeof(Watcher).GetField("driveHash", ALL).SetValue(watcher, new Hashtable());
            typeof(Watcher).GetField("waitTable", ALL).SetValue(watcher, new Hashtable());
            return watcher;
        }

        private static ToolStripItem Item(ToolStripItemCollection items, String text)
        {
            foreach (ToolStripItem item in items)
            {
                if (item.Text == text)
                {
                    return item;
                }
            }
            throw new InvalidOperationException(text);
        }

        [Fact]
        public void TrayMenuReachesTheWatcher()
        {
            Watcher watcher = NewWatcher();
            ArrayList drives = new ArrayList { new FileSystemWatcher("/") };
            // driveList is static, so it is set with a null target and stays in place after this
            // test.
            typeof(Watcher).GetField("driveList", ALL).SetValue(null, drives);
            TaskTray tray = new TaskTray(watcher);
            ContextMenuStrip menu = (ContextMenuStrip)Field(tray, "menu");

            // Showing and closing the menu raises Opening, which fills the stop submenu from
            // driveList.
            menu.Show(0, 0);
            menu.Close();
            ToolStripMenuItem stop = (ToolStripMenuItem)Item(menu.Items, "監視の停止");
            // Clicking the "/" item is expected to drop that watcher from driveList and record the
            // path in _NoLook.
            Item(stop.DropDownItems, "/").PerformClick();
            Assert.Empty(drives);
            Assert.True(((ArrayList)Field(watcher, "_NoLook")).Contains("/"));

            Item(menu.Items, "監視の再確認").PerformClick();
            Assert.Empty((ArrayList)Field(watcher, "_NoLook"));
            // Re-check is expected to clear _NoLook and set onceCheckFdd.
            Assert.True((bool)Field(watcher, "onceCheckFdd"));

            Item(menu.Items, "ファイル監視").PerformClick();
            // The check item starts checked, so one click unchecks it and passes false to the
            // Watcher.
            Assert.False((bool)Field(watcher, "isCheckState"));
        }

        [Fact]
        public void ClickOnEjectWindowResumesTheDrive()
        {
            Watcher watcher = NewWatcher();
            EjectDrive ej = new EjectDrive("/mnt/usb", 0);
            MethodInfo click = typeof(Watcher).GetMethod("ej_Click", ALL);
            // ej_Click is non-public, so it is bound to this watcher by reflection before
            // SetClickEvent wires it to the window and its label.
            ej.SetClickEvent((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), watcher, click));
            ((Hashtable)Field(watcher, "waitTable"))["/mnt/usb"] = ej;
            ((ArrayList)Field(watcher, "_NoLook")).Add("/mnt/usb");
            ej.Show();

            // Label has no PerformClick, so its protected OnClick is invoked by reflection;
            // Controls[0] is the label the constructor added.
            typeof(Control).GetMethod("OnClick", ALL).Invoke(ej.Controls[0], new Object[] { EventArgs.Empty });
            Assert.Empty((Hashtable)Field(watcher, "waitTable"));
            Assert.Empty((ArrayList)Field(watcher, "_NoLook"));
            Assert.False(ej.Visible);
        }

        [Fact]
        public void EncryptQuestionGivesTheResultsThatRunEncodeReads()
        {
            String[] texts = { "暗号化する", "すべて暗号化", "すべて暗号化しない", "暗号化しない" };
            DialogResult[] results = { DialogResult.OK, DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
            for (int i = 0; i < texts.Length; i++)
            {
                FuncEncDialog dialog = new FuncEncDialog("/mnt/usb/a.txt");
                String text = texts[i];
                // Shown fires after the dialog appears, so the click runs inside ShowDialog's
                // modal loop and ends it with that button's result.
                dialog.Shown += delegate { ((Button)Child(dialog, text)).PerformClick(); };
                Assert.Equal(results[i], dialog.ShowDialog());
            }
            FuncEncDialog closed = new FuncEncDialog("/mnt/usb/a.txt");
            // Closing without a button must still yield Cancel.
            closed.Shown += delegate { closed.Close(); };
            Assert.Equal(DialogResult.Cancel, closed.ShowDialog());
        }

        private static Control Child(Control parent, String text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control.Text == text)
                {
                    return control;
                }
            }
            throw new InvalidOperationException(text);
        }

        [Fact]
        public void ProgressWindowIsShownFromAnotherThread()
        {
            EncodeNowDialog dlg = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            // The dialog is built on its own STA thread running a message loop, so its handle
            // belongs to that thread and SetShow from the test thread must marshal.
            Thread ui = new Thread(delegate ()
            {
                dlg = new EncodeNowDialog();
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread lets the test process end even though Application.Run never
            // returns.
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();

            dlg.SetShow(true);
            // SetShow only queues the change, so the test polls up to 50 times at 100 ms
            // intervals, about 5 seconds in all.
            for (int i = 0; i < 50 && !dlg.IsOpen(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(dlg.IsOpen());
            dlg.SetShow(false);
            for (int i = 0; i < 50 && dlg.IsOpen(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(dlg.IsOpen());
        }
    }
}
