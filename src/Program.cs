/*
 * Starts either as an analysis worker, when the first argument is exactly --analyze-worker, or as
 * the single GUI instance. A second GUI launch only signals the running one to come forward and
 * then exits with 0.
 */
using System;
using System.Windows.Forms;

namespace D2RMMVanillaRefManager
{
    internal static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && string.Equals(args[0], "--analyze-worker", StringComparison.Ordinal))
                return WorkerEntry.Run(args);

            using SingleInstanceController singleInstance = new SingleInstanceController();
            if (!singleInstance.IsPrimary)
            {
                singleInstance.SignalPrimaryInstance();
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using MainForm form = new MainForm();
            singleInstance.StartActivationListener(form);
            Application.Run(form);
            return 0;
        }
    }
}
