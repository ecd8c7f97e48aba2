/*
 * Drives the main window from test threads. One background STA thread runs a message loop for all
 * windows, and every read or write of a control is marshalled onto it through Do. A Window creates
 * and shows a MainForm there; its helpers then find private fields by name, set text, post clicks
 * and double-clicks, and poll the status line, the list view and open dialogs until they reach the
 * expected state. Do is synchronous and used for state, while Raise posts events, so a modal
 * dialog opened by a handler can't block the test thread. Dispose closes the form but leaves the
 * shared UI thread running.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace YunXLite.Tests
{
    /// <summary>
    /// A MainForm on one UI thread that all window tests share; its private controls are reached by
    /// reflection. Clicks are posted, since a click may open a modal dialog.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// A hidden Control whose handle is created on the UI thread; Invoke and BeginInvoke on it
        /// run code on that thread.
        /// </summary>
        static readonly Control ui = StartUiThread();
        public readonly MainForm Form;
        /// <summary>Every text the status line has shown.</summary>
        public readonly List<string> Statuses = new List<string>();

        public Window()
        {
            Form = Do(delegate { MainForm f = new MainForm(); f.Show(); return f; });
            Label status = Get<Label>("statusLabel");
            // The handler is attached on the UI thread. Each change is appended under a lock,
            // because tests read the list from their own thread.
            Do(delegate { status.TextChanged += delegate { lock (Statuses) Statuses.Add(status.Text); }; return 0; });
        }

        static Control StartUiThread()
        {
            Control c = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(delegate()
            {
                c = new Control();
                // CreateControl makes the handle exist before ready is set, since Invoke needs a
                // handle owned by this thread.
                c.CreateControl();
                ready.Set();
                // Application.Run without a form keeps pumping messages for the life of the
                // process; IsBackground still lets the process end.
                Application.Run();
            });
            t.IsBackground = true;
            // WinForms controls and dialogs need a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            return c;
        }

        /// <summary>
        /// Invoke blocks until f has run on the UI thread and returns its result as object, which
        /// is cast back to T.
        /// </summary>
        public static T Do<T>(Func<T> f) { return (T)ui.Invoke(f); }

        public T Get<T>(string field) { return Field<T>(Form, field); }

        public static T Field<T>(object o, string field)
        {
            // GetType gives the runtime type, and a non-public field is found only if declared on
            // that type itself, not on a base class. A wrong name makes GetField return null and
            // the call fail.
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// The control reference is read by reflection on the caller's thread; only the Text access
        /// is marshalled.
        /// </summary>
        public string Text(string field) { Control c = Get<Control>(field); return Do(delegate { return c.Text; }); }
        public void SetText(string field, string text) { Control c = Get<Control>(field); Do(delegate { c.Text = text; return 0; }); }
        public string Status { get { return Text("statusLabel"); } }

        public void Click(string button) { Raise(Get<Control>(button), "OnClick", EventArgs.Empty); }

        /// <summary>Posts a protected On… event method of a control, as a user's key, click or focus change does.</summary>
        public static void Raise(Control c, string method, EventArgs e)
        {
            // The method is looked up by exact parameter type, so the EventArgs passed must have
            // the type that the On… method declares.
            MethodInfo m = c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null);
            // BeginInvoke returns at once, so an exception thrown by the handler is not seen by
            // the caller.
            ui.BeginInvoke((Action)delegate { m.Invoke(c, new object[] { e }); });
        }

        public void WaitStatus(string prefix)
        {
            // The status text is read again for the timeout message, so the message shows the last
            // value seen.
            Stand.WaitFor(delegate { return Status.StartsWith(prefix); }, "status " + prefix + ", was " + Status);
        }

        public void Parse(string link, string code)
        {
            SetText("linkBox", link);
            SetText("pwdBox", code);
            // The click is only posted, so success is detected by waiting for a status that begins
            // with the parse-success text.
            Click("parseBtn");
            WaitStatus("解析成功");
        }

        public string[] Names()
        {
            ListView list = Get<ListView>("listView");
            return Do(delegate
            {
                List<string> names = new List<string>();
                foreach (ListViewItem li in list.Items) names.Add(li.Text);
                return names.ToArray();
            });
        }

        public void WaitNames(params string[] names)
        {
            // Names are compared joined by "|", so the row order must match as well.
            Stand.WaitFor(delegate { return String.Join("|", Names()) == String.Join("|", names); }, "list " + String.Join("|", names));
        }

        ListViewItem Row(string name)
        {
            ListView list = Get<ListView>("listView");
            // Returns null when no row has that text.
            return Do(delegate { foreach (ListViewItem li in list.Items) if (li.Text == name) return li; return null; });
        }

        public void Check(string name) { ListViewItem li = Row(name); Do(delegate { li.Checked = true; return 0; }); }

        public void Select(string name) { ListViewItem li = Row(name); Do(delegate { li.Selected = true; return 0; }); }

        public void DoubleClick(string name)
        {
            // Select runs synchronously, so the row is already selected when the posted
            // double-click is handled.
            Select(name);
            Raise(Get<Control>("listView"), "OnDoubleClick", EventArgs.Empty);
        }

        /// <summary>The open dialog with this title, waited for.</summary>
        public static Form Dialog(string title)
        {
            Form found = null;
            Stand.WaitFor(delegate
            {
                // Application.OpenForms is read on the UI thread; only a visible form with exactly
                // this title counts.
                found = Do(delegate { foreach (Form f in Application.OpenForms) if (f.Text == title && f.Visible) return f; return null; });
                return found != null;
            }, "dialog " + title);
            return found;
        }

        public static void Close(Form dialog) { Do(delegate { dialog.Close(); return 0; }); }

        public void Dispose()
        {
            // Only the form is closed; the shared UI thread stays for the next test.
            Do(delegate { Form.Close(); Form.Dispose(); return 0; });
        }
    }
}
