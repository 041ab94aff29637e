/*
 * Starts the installer's WPF application by reading the command line into two static fields, a
 * passive flag and a list of preselected simulator versions, and then running a MainWindow. Both
 * fields are filled before the window is constructed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace XMLToolsInstaller
{
    public class App : System.Windows.Application
    {
        internal static bool passiveMode = false;
        internal static List<SimulatorDetection.SimulatorVersion> preselectedSims = new List<SimulatorDetection.SimulatorVersion>();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// "/passive" or "-passive" selects silent mode; every other argument that names a
        /// simulator version preselects it, and naming none preselects them all.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            passiveMode = args.Any(arg => string.Equals(arg, "/passive", StringComparison.OrdinalIgnoreCase) || string.Equals(arg, "-passive", StringComparison.OrdinalIgnoreCase));

            // Enum.GetValues yields every declared SimulatorVersion, and an argument selects a
            // version only if it equals that member's name, ignoring case; "/passive" matches no
            // version and so never preselects one.
            SimulatorDetection.SimulatorVersion[] versions = (SimulatorDetection.SimulatorVersion[])Enum.GetValues(typeof(SimulatorDetection.SimulatorVersion));
            preselectedSims.AddRange(versions.Where(version => args.Any(arg => string.Equals(arg, version.ToString(), StringComparison.OrdinalIgnoreCase))));

            if (preselectedSims.Count == 0)
            {
                preselectedSims.AddRange(versions);
            }

            App app = new App();
            app.Run(new MainWindow());
        }
    }
}
