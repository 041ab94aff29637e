/*
 * Shows a checkbox for each simulator that detection finds. It then copies the embedded XMLTools
 * library into each checked simulator's folder and registers it in that simulator's dll.xml. The
 * constructor fills the sims map once, and RunInstallation walks the same map, so a simulator is
 * offered and installed only if GetSimulatorPaths returned it. A run starts from the install
 * button or, in passive mode, straight from Window_Loaded, and the result for each target is added
 * to the log box. In passive mode the window closes itself two seconds after a run with no
 * failure; any failure turns passive mode off and leaves the window open.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;

namespace XMLToolsInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Detected simulators keyed by version, each mapped to its install folder ending in a
        /// backslash. PopulateSims replaces this map and RunInstallation reads it.
        /// </summary>
        Dictionary<SimulatorDetection.SimulatorVersion, string> sims = new Dictionary<SimulatorDetection.SimulatorVersion, string>();

        public MainWindow()
        {
            InitializeComponent();

            // Must come after InitializeComponent, because it uses the named checkboxes.
            PopulateSims();
        }

        private void PopulateSims()
        {
            // Every checkbox starts hidden and unchecked, so only simulators found below become
            // visible, and a simulator that was not detected can never be ticked.
            cbxFSX.Visibility = Visibility.Collapsed;
            cbxFSX.IsChecked = false;

            cbxFSXSE.Visibility = Visibility.Collapsed;
            cbxFSXSE.IsChecked = false;

            cbxP3Dv1.Visibility = Visibility.Collapsed;
            cbxP3Dv1.IsChecked = false;

            cbxP3Dv2.Visibility = Visibility.Collapsed;
            cbxP3Dv2.IsChecked = false;

            cbxP3Dv3.Visibility = Visibility.Collapsed;
            cbxP3Dv3.IsChecked = false;

            cbxP3Dv4.Visibility = Visibility.Collapsed;
            cbxP3Dv4.IsChecked = false;

            cbxP3Dv5.Visibility = Visibility.Collapsed;
            cbxP3Dv5.IsChecked = false;

            sims = SimulatorDetection.GetSimulatorPaths();

            foreach (var item in sims)
            {
                CheckBox currentCheckbox = null;

                // FSX_SE and FSX_SE_AS_FSX share one checkbox, and detection adds at most one of
                // the two, so the box is never claimed twice. Every enum member has a case here,
                // so currentCheckbox is set for any key the map can hold.
                switch (item.Key)
                {
                    case SimulatorDetection.SimulatorVersion.FSX:
                        currentCheckbox = cbxFSX;
                        break;
                    case SimulatorDetection.SimulatorVersion.FSX_SE:
                    case SimulatorDetection.SimulatorVersion.FSX_SE_AS_FSX:
                        currentCheckbox = cbxFSXSE;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv1:
                        currentCheckbox = cbxP3Dv1;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv2:
                        currentCheckbox = cbxP3Dv2;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv3:
                        currentCheckbox = cbxP3Dv3;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv4:
                        currentCheckbox = cbxP3Dv4;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv5:
                        currentCheckbox = cbxP3Dv5;
                        break;
                }

                currentCheckbox.Visibility = Visibility.Visible;

                // A simulator is ticked up front only when App.preselectedSims contains its exact
                // key; otherwise it is shown unticked for the user to choose.
                if (App.preselectedSims.Contains(item.Key))
                {
                    currentCheckbox.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Gives the display name that starts each log line. Both FSX_SE members get the same name,
        /// and the default returns the enum name for any member without a case.
        /// </summary>
        private string SimName(SimulatorDetection.SimulatorVersion version)
        {
            switch (version)
            {
                case SimulatorDetection.SimulatorVersion.FSX:
                    return "Flight Simulator X";
                case SimulatorDetection.SimulatorVersion.FSX_SE:
                case SimulatorDetection.SimulatorVersion.FSX_SE_AS_FSX:
                    return "Flight Simulator X: Steam Edition";
                case SimulatorDetection.SimulatorVersion.P3Dv1:
                    return "Prepar3D v1";
                case SimulatorDetection.SimulatorVersion.P3Dv2:
                    return "Prepar3D v2";
                case SimulatorDetection.SimulatorVersion.P3Dv3:
                    return "Prepar3D v3";
                case SimulatorDetection.SimulatorVersion.P3Dv4:
                    return "Prepar3D v4";
                case SimulatorDetection.SimulatorVersion.P3Dv5:
                    return "Prepar3D v5";
                default:
                    return version.ToString();
            }
        }

        private void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            RunInstallation();
        }

        private void Log(string item)
        {
            // A blank line separates entries; the check stops the first entry from starting with
            // one.
            if (txbLog.Text != "")
            {
                txbLog.Text += "\n\n";
            }

            txbLog.Text += item;
            // Keeps the newest entry in view.
            txbLog.ScrollToEnd();
        }

        /// <summary>
        /// The folder under the user's application data that holds the simulator's dll.xml.
        /// </summary>
        private static string DllXmlFolder(SimulatorDetection.SimulatorVersion version)
        {
            // FSX and FSX_SE_AS_FSX both fall to the default, so they share the same dll.xml
            // folder.
            switch (version)
            {
                case SimulatorDetection.SimulatorVersion.FSX_SE:
                    return @"Microsoft\FSX-SE";
                case SimulatorDetection.SimulatorVersion.P3Dv1:
                    return @"Lockheed Martin\Prepar3D";
                case SimulatorDetection.SimulatorVersion.P3Dv2:
                    return @"Lockheed Martin\Prepar3D v2";
                case SimulatorDetection.SimulatorVersion.P3Dv3:
                    return @"Lockheed Martin\Prepar3D v3";
                case SimulatorDetection.SimulatorVersion.P3Dv4:
                    return @"Lockheed Martin\Prepar3D v4";
                case SimulatorDetection.SimulatorVersion.P3Dv5:
                    return @"Lockheed Martin\Prepar3D v5";
                default:
                    return @"Microsoft\FSX";
            }
        }

        /// <summary>
        /// Writes the library into the simulator's Modules folder and registers it in that
        /// simulator's dll.xml, updating an XMLTools entry that is already there. Any exception
        /// is logged and returns false.
        /// </summary>
        private bool InstallTo(SimulatorDetection.SimulatorVersion version, string path)
        {
            try
            {
                // P3Dv4 and P3Dv5 get the 64-bit build under its own file name, and every other
                // version gets the 32-bit build. The same relative path is written into dll.xml
                // below.
                bool is64Bit = version == SimulatorDetection.SimulatorVersion.P3Dv4 || version == SimulatorDetection.SimulatorVersion.P3Dv5;
                string modulePath = is64Bit ? @"Modules\XMLTools64.dll" : @"Modules\XMLTools.dll";

                // Plain concatenation relies on the trailing backslash that GetSimulatorPaths
                // adds. Without it, a folder "X" plus "Modules" would give "XModules".
                Directory.CreateDirectory(path + "Modules");
                File.WriteAllBytes(path + modulePath, is64Bit ? Properties.Resources.XMLTools64 : Properties.Resources.XMLTools);

                string dllXmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DllXmlFolder(version), "dll.xml");
                // When no dll.xml exists yet, a new document with the root element and Type
                // attribute is built in memory and saved below.
                XDocument dllXml = File.Exists(dllXmlPath) ? XDocument.Load(dllXmlPath) : new XDocument(new XElement("SimBase.Document", new XAttribute("Type", "Launch")));

                // Matches on the text of the Name child. The string cast gives null for an entry
                // with no Name, so such an entry is never matched.
                XElement addon = dllXml.Root.Elements("Launch.Addon").FirstOrDefault(element => (string)element.Element("Name") == "XMLTools");

                // Reusing a matching entry keeps repeated installs from adding duplicate XMLTools
                // entries; only the first match is updated.
                if (addon == null)
                {
                    addon = new XElement("Launch.Addon");
                    dllXml.Root.Add(addon);
                }

                // SetElementValue creates each child if it is missing or replaces its value. An
                // existing entry that was disabled or pointed at the other build is therefore
                // brought up to date.
                addon.SetElementValue("Name", "XMLTools");
                addon.SetElementValue("Disabled", "False");
                addon.SetElementValue("Path", modulePath);

                // The application-data folder may not exist when there was no dll.xml, so it is
                // created before saving.
                Directory.CreateDirectory(Path.GetDirectoryName(dllXmlPath));
                dllXml.Save(dllXmlPath);

                Log($"{SimName(version)}: XMLTools installed.");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from writing the library to saving dll.xml, ends here. A library
                // already written stays in place even when dll.xml could not be saved.
                Log($"{SimName(version)}: XMLTools could not be installed. {ex.Message}");
                return false;
            }
        }

        private void RunInstallation()
        {
            // When App.FindWindow returns a non-zero handle for FS98Main, the run is refused. The
            // user is warned, and passive mode is switched off so the window stays open instead of
            // closing itself. Nothing is changed.
            if (App.FindWindow("FS98Main", null) != IntPtr.Zero)
            {
                MessageBox.Show("The XMLTools installer has detected that your simulator is running. Please close it before continuing.", "Simulator Running", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                App.passiveMode = false;
                return;
            }

            // Controls stay disabled for the whole run. In passive mode they are never re-enabled,
            // because the window closes.
            btnInstall.IsEnabled = false;
            btnCancel.IsEnabled = false;
            cbxFSX.IsEnabled = false;
            cbxFSXSE.IsEnabled = false;
            cbxP3Dv1.IsEnabled = false;
            cbxP3Dv2.IsEnabled = false;
            cbxP3Dv3.IsEnabled = false;
            cbxP3Dv4.IsEnabled = false;
            cbxP3Dv5.IsEnabled = false;

            foreach (var item in sims)
            {
                CheckBox currentCheckbox = null;

                switch (item.Key)
                {
                    case SimulatorDetection.SimulatorVersion.FSX:
                        currentCheckbox = cbxFSX;
                        break;
                    case SimulatorDetection.SimulatorVersion.FSX_SE:
                    case SimulatorDetection.SimulatorVersion.FSX_SE_AS_FSX:
                        currentCheckbox = cbxFSXSE;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv1:
                        currentCheckbox = cbxP3Dv1;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv2:
                        currentCheckbox = cbxP3Dv2;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv3:
                        currentCheckbox = cbxP3Dv3;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv4:
                        currentCheckbox = cbxP3Dv4;
                        break;
                    case SimulatorDetection.SimulatorVersion.P3Dv5:
                        currentCheckbox = cbxP3Dv5;
                        break;
                }

                // Only ticked boxes are installed; hidden boxes were unchecked by PopulateSims.
                if (currentCheckbox != null)
                {
                    if (currentCheckbox.IsChecked == true)
                    {
                        if (!InstallTo(item.Key, item.Value))
                        {
                            // In passive mode only the first failure shows a message box.
                            // Switching passive mode off silences later failures and keeps the
                            // window open with controls re-enabled, so the log can be read.
                            if (App.passiveMode)
                            {
                                MessageBox.Show("An error occurred while installing XMLTools. Please check the log.", "Installation Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                                App.passiveMode = false;
                            }
                        }
                    }
                }
            }

            // Reached in passive mode only if every ticked install succeeded.
            if (App.passiveMode)
            {
                // The delay leaves the log visible for two seconds. The continuation can run off
                // the UI thread, so Close is invoked through the window's Dispatcher.
                Task.Delay(2000).ContinueWith(t => this.Dispatcher.Invoke(new Action(() => { Close(); }), System.Windows.Threading.DispatcherPriority.Normal));
                return;
            }

            // Interactive runs restore the controls so another install can be started.
            cbxFSX.IsEnabled = true;
            cbxFSXSE.IsEnabled = true;

            cbxP3Dv1.IsEnabled = true;
            cbxP3Dv2.IsEnabled = true;
            cbxP3Dv3.IsEnabled = true;
            cbxP3Dv4.IsEnabled = true;
            cbxP3Dv5.IsEnabled = true;

            btnInstall.IsEnabled = true;
            btnCancel.IsEnabled = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passive mode starts the run as soon as the window has loaded, using whatever
            // PopulateSims preselected.
            if (App.passiveMode)
            {
                RunInstallation();
            }
        }
    }
}
