namespace PeldaRo
{
    using System;
    using System.Globalization;
    using System.Windows.Forms;
    using System.Threading;

#if !PocketPC
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("nl");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new CtrlFormMain(Args));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Program: Main " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
        }
    }
#endif
}
