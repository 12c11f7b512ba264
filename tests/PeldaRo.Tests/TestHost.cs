using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Runs the program's windows on one STA thread with a message loop for the whole test run,
    /// and answers the modal dialogs they show (recording their texts).
    /// </summary>
    internal static class Ui
    {
        private static Control s_Marshal;
        private static readonly object s_Lock = new object();

        /// <summary>The texts of the message boxes shown since the last Clear, "caption|text".</summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>The answer given to every message box and dialog.</summary>
        public static DialogResult Answer = DialogResult.Yes;
        /// <summary>The text typed into a dialog before it is confirmed with OK (or Open).</summary>
        public static string Input = "";

        public static void Run(Action anAction)
        {
            Start();
            Exception lError = null;
            s_Marshal.Invoke((MethodInvoker)delegate
            {
                try { anAction(); }
                catch (Exception ex) { lError = ex; }
            });
            if (lError != null) throw new Exception("On the UI thread: " + lError.Message, lError);
        }

        public static T Run<T>(Func<T> aFunction)
        {
            T lResult = default(T);
            Run(() => { lResult = aFunction(); });
            return lResult;
        }

        public static void ClearMessages()
        {
            lock (Messages) Messages.Clear();
        }

        public static string[] GetMessages()
        {
            lock (Messages) return Messages.ToArray();
        }

        /// <summary>
        /// Waits on the test thread until the condition holds, letting the UI thread run.
        /// </summary>
        public static bool WaitFor(Func<bool> aCondition, int aTimeoutMs = 20000)
        {
            DateTime lEnd = DateTime.Now.AddMilliseconds(aTimeoutMs);
            while (DateTime.Now < lEnd)
            {
                if (aCondition()) return true;
                Thread.Sleep(20);
            }
            return aCondition();
        }

        public static bool WaitForMessage(string aText, int aTimeoutMs = 20000)
        {
            return WaitFor(() => Array.Exists(GetMessages(), m => m.Contains(aText)), aTimeoutMs);
        }

        private static void Start()
        {
            lock (s_Lock)
            {
                if (s_Marshal != null) return;

                ManualResetEvent lReady = new ManualResetEvent(false);
                Thread lThread = new Thread(() =>
                {
                    s_Marshal = new Control();
                    s_Marshal.CreateControl();
                    IntPtr lHandle = s_Marshal.Handle;
                    System.Windows.Forms.Timer lTimer = new System.Windows.Forms.Timer();
                    lTimer.Interval = 50;
                    lTimer.Tick += delegate { AnswerDialogs(); };
                    lTimer.Start();
                    lReady.Set();
                    Application.Run();
                });
                lThread.SetApartmentState(ApartmentState.STA);
                lThread.IsBackground = true;
                lThread.Start();
                lReady.WaitOne();
            }
        }

        private static Button FindOkButton(Control aParent)
        {
            foreach (Control lControl in aParent.Controls)
            {
                if (lControl is Button && (lControl.Text == "OK" || lControl.Text == "Open")) return (Button)lControl;
                Button lButton = FindOkButton(lControl);
                if (lButton != null) return lButton;
            }
            return null;
        }

        /// <summary>
        /// Closes every modal dialog but the program's own windows: message boxes are recorded and
        /// answered with Answer.
        /// </summary>
        private static void AnswerDialogs()
        {
            List<Form> lForms = new List<Form>();
            foreach (Form lForm in Application.OpenForms) lForms.Add(lForm);

            foreach (Form lForm in lForms)
            {
                if (!lForm.Modal || !lForm.Visible) continue;

                if (lForm.GetType().FullName.Contains("MessageBox"))
                {
                    FieldInfo lTextField = lForm.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    string lText = (lTextField != null) ? (string)lTextField.GetValue(lForm) : "";
                    lock (Messages) Messages.Add(lForm.Text + "|" + lText);
                }
                else
                {
                    lock (Messages) Messages.Add(lForm.GetType().Name + "|" + lForm.Text);
                    // A dialog of the program's own is confirmed with its OK button, as a user does.
                    Button lOk = FindOkButton(lForm);
                    if (Answer == DialogResult.OK && lOk != null)
                    {
                        // A file dialog takes the name in its editable combo box.
                        foreach (Control lControl in lForm.Controls)
                            if (lControl is TextBox || (lControl is ComboBox && ((ComboBox)lControl).DropDownStyle != ComboBoxStyle.DropDownList))
                                lControl.Text = Input;
                        lOk.PerformClick();
                        continue;
                    }
                }
                lForm.DialogResult = Answer;
            }
        }
    }

    /// <summary>
    /// Reads and writes the private state of the program's objects.
    /// </summary>
    internal static class Priv
    {
        public static T Get<T>(object anObject, string aName)
        {
            return (T)FindField(anObject.GetType(), aName).GetValue(anObject);
        }

        public static void Set(object anObject, string aName, object aValue)
        {
            FindField(anObject.GetType(), aName).SetValue(anObject, aValue);
        }

        public static object Call(object anObject, string aName, params object[] anArgs)
        {
            for (Type lType = anObject.GetType(); lType != null; lType = lType.BaseType)
            {
                MethodInfo lMethod = lType.GetMethod(aName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (lMethod != null) return lMethod.Invoke(anObject, anArgs);
            }
            throw new MissingMethodException(aName);
        }

        /// <summary>The value of the private enum field aName of aType named aValue.</summary>
        public static object Enum(object anObject, string aName, string aValue)
        {
            return System.Enum.Parse(FindField(anObject.GetType(), aName).FieldType, aValue);
        }

        private static FieldInfo FindField(Type aType, string aName)
        {
            for (Type lType = aType; lType != null; lType = lType.BaseType)
            {
                FieldInfo lField = lType.GetField(aName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (lField != null) return lField;
            }
            throw new MissingFieldException(aName);
        }
    }

    /// <summary>
    /// The main window with its Model, opened on the UI thread and closed at the end of a test.
    /// </summary>
    internal sealed class MainWindow : IDisposable
    {
        public CtrlFormMain Form;
        public Model Model;

        public MainWindow()
        {
            Ui.ClearMessages();
            Ui.Answer = DialogResult.Yes;
            Form = Ui.Run(() => { CtrlFormMain lForm = new CtrlFormMain(new string[0]); lForm.Show(); return lForm; });
            Model = Priv.Get<Model>(Form, "m_Model");
        }

        /// <summary>A window that has opened the test map.</summary>
        public static MainWindow WithTestMap()
        {
            MainWindow lWindow = new MainWindow();
            Assert.True(Ui.Run(() => lWindow.Model.ReadFromFile(TestMap)));
            return lWindow;
        }

        /// <summary>Types aText into a cell of the view's grid as the user does.</summary>
        public static void TypeIntoCell(ViewBase aView, int aRow, int aCol, string aText)
        {
            Ui.Run(() =>
            {
                aView.m_GridRef.PerformCellClick(aRow, aCol);
                aView.m_TextBoxEditor.Control.Text = aText;
                aView.m_GridRef.PerformKeyDown(Keys.Enter);
                aView.m_GridRef.PerformKeyUp(Keys.Enter);
            });
        }

        public static string TestMap
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "TestMap.smp"); }
        }

        public T Field<T>(string aName)
        {
            return Priv.Get<T>(Form, aName);
        }

        /// <summary>Clicks a menu item or button of the window, as the user would.</summary>
        public void Click(string aName)
        {
            object lItem = Priv.Get<object>(Form, aName);
            Ui.Run(() =>
            {
                if (lItem is ToolStripItem) ((ToolStripItem)lItem).PerformClick();
                else
                {
                    // A button is clicked on its own tab page, which the user opens first.
                    Control lPage = (Control)lItem;
                    while (!(lPage is TabPage)) lPage = lPage.Parent;
                    ((TabControl)lPage.Parent).SelectedTab = (TabPage)lPage;
                    ((Button)lItem).PerformClick();
                }
            });
        }

        /// <summary>
        /// Holds the Model's cycle in a state that does nothing, so commands stay queued.
        /// </summary>
        public void ParkCycle()
        {
            Priv.Set(Model, "m_CycleState", System.Enum.ToObject(Priv.Enum(Model, "m_CycleState", "CS_RESET_ALL").GetType(), -1));
            Thread.Sleep(50);
        }

        /// <summary>The commands queued for the Model's cycle.</summary>
        public List<string> QueuedCommands()
        {
            List<string> lCommands = new List<string>();
            foreach (object lCommand in Priv.Get<System.Collections.IEnumerable>(Model, "m_CycleCommand"))
                lCommands.Add(Priv.Get<object>(lCommand, "m_Command").ToString());
            return lCommands;
        }

        public void Dispose()
        {
            Ui.Answer = DialogResult.No;
            Ui.Run(() => Form.Close());
            Priv.Get<Thread>(Model, "m_MainCycleThread").Join(10000);
            Ui.Answer = DialogResult.Yes;
        }
    }

    /// <summary>
    /// The ECU stand-in (stubs/ecu) on the pseudo-terminal the tests' ComPort setting names,
    /// started from the test map; it logs every request and dumps its memory.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public const string PORT = "/tmp/peldaro-test-ecu";
        public readonly string LogFile = Path.Combine(Path.GetTempPath(), "peldaro-ecu.log");
        public readonly string DumpFile = Path.Combine(Path.GetTempPath(), "peldaro-ecu-dump.smp");
        private System.Diagnostics.Process m_Socat;

        public StandIn()
        {
            string lRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            File.Delete(LogFile);
            File.Delete(DumpFile);
            File.Delete(PORT);
            m_Socat = System.Diagnostics.Process.Start("socat", "pty,link=" + PORT + ",raw,echo=0 EXEC:\"mono " +
                Path.Combine(lRoot, "stubs/ecu/bin/EcuStandIn.exe") + " " + MainWindow.TestMap + " --log " + LogFile + " --dump " + DumpFile + "\"");
            Assert.True(Ui.WaitFor(() => File.Exists(PORT) && File.Exists(DumpFile), 10000), "the stand-in did not start");
        }

        /// <summary>The requests the stand-in received, as sent.</summary>
        public string[] Requests()
        {
            using (FileStream lStream = new FileStream(LogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader lReader = new StreamReader(lStream))
                return lReader.ReadToEnd().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The stand-in's memory as a .smp map: table id to rows of words.</summary>
        public Dictionary<int, string[]> Tables()
        {
            Dictionary<int, string[]> lTables = new Dictionary<int, string[]>();
            string[] lLines = File.ReadAllLines(DumpFile);
            for (int i = 0; i < lLines.Length; i++)
            {
                if (!lLines[i].StartsWith("TABLE_ID: ")) continue;
                List<string> lRows = new List<string>();
                for (int j = i + 1; j < lLines.Length && lLines[j].Trim() != ""; j++) lRows.Add(lLines[j].Trim());
                if (!lTables.ContainsKey(Convert.ToInt32(lLines[i].Substring(10), 16)))
                    lTables[Convert.ToInt32(lLines[i].Substring(10), 16)] = lRows.ToArray();
            }
            return lTables;
        }

        public void Dispose()
        {
            try { m_Socat.Kill(); m_Socat.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
    }
}
