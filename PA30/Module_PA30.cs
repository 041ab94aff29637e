/*
 * Shows a WPF settings panel for the PA30 aircraft, saves the user's choices, and copies the
 * matching panel configuration into each simulator that has the aircraft installed. ActivateModule
 * must run first. It loads the saved checkbox states and combo index through read_settings, and it
 * fills sim_paths through FSVersion, which reads install folders from registry keys. The save
 * button then writes the settings back and uses the current cmb_unit index to pick which
 * PanelConfigs file replaces panel.cfg in every folder in sim_paths. The fields unit and unitinit,
 * together with UnitChange, keep the stored index from being lost when ActivateModule resets the
 * combo.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Windows.Media.Animation;

namespace PA30 {
    public partial class Module_PA30: System.Windows.Controls.UserControl {

        #region Variables

        /// <summary>
        /// The two content panels that SetTab switches between.
        /// </summary>
        enum Tabs { Radios, Visual};
        /// <summary>
        /// unit holds the combo index read from PA30.privolor; while unitinit is false, UnitChange
        /// puts that index back whenever the selection moves away from it.
        /// </summary>
        public int unit; public bool unitinit;

        #endregion

        #region WPF Content Functions

        /// <summary>
        /// Simulator install folders that contain SimObjects\Airplanes\MV_Twinkie, each ending in a
        /// backslash; FSVersion fills the list and readwrite_aircraftcfg walks it, doing nothing
        /// while it is empty.
        /// </summary>
        List<String>    sim_paths = new List<String>();

        // Class constructor, called on creation of instance variable
        // Avoid putting any functional code in constructor
        public Module_PA30() {
            // Must run first, because it creates stk_content_radios and the other named elements
            // that SetTab and the settings code touch.
            InitializeComponent();
            // Add any further component initialisation code below

            SetTab(Tabs.Radios);
        }
        /// <summary>
        /// Identifiers for the hosting application; GetImage loads the thumbnail as a resource
        /// compiled into the PA30 assembly.
        /// </summary>
        public String GetObjectName() { return "PA30"; }
        public String GetName() { return "Piper PA-30"; }
        public BitmapImage GetImage() {
            Uri uriSource = new Uri("pack://application:,,,/PA30;component/UI/Thumbnail.png", UriKind.RelativeOrAbsolute);
            BitmapImage bmp = new BitmapImage(uriSource);
            return bmp;
        }

       



        #endregion

        #region Aircraft Specific File Code

        public void ActivateModule(){
            // read_settings must come before the reset below, because it loads unit and clears
            // unitinit, which lets UnitChange undo the reset to 0.
            read_settings();
            // Fills sim_paths; without this call the save button never writes any panel.cfg.
            FSVersion();

            cmb_unit.SelectedIndex = 0;
            // UnitChange has put a stored unit other than 0 back; from here on the user's picks
            // stand, also when the reset above changed nothing.
            unitinit = true;
        }


        /// <summary>
        /// Registry.GetValue returns defaultValue when the value name is missing but null when the
        /// key itself is missing; for int that null cannot be unboxed and throws, so every caller
        /// wraps this in try.
        /// </summary>
        public static T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
        {
            return (T)Registry.GetValue(registryKeyPath, value, defaultValue);
        }
        public void FSVersion()
        {
            bool msstoresim = false; bool steamexists = false;
            try {
                #region Check if is MS Store
                    // -1 means the key exists but has no Co-Existence value; if the key is absent
                    // the cast throws and both flags stay false.
                    int co_existance = GetValue<int>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition", "Co-Existence", -1);
                    // Check if the Simulator has Co-Existance mode turned on (MS Store version)
                    if (co_existance != -1) {
                        steamexists = true;
                        // Only a value of 1 sets msstoresim; any other stored number leaves just
                        // steamexists set.
                        if (co_existance == 1) {
                            msstoresim = true;
                        }
                    }
                #endregion
            }
            catch (Exception) {

            }
            // IF MS store
            if ((msstoresim) || (steamexists == false)) {
                #region Check if MS Store
                    // Runs when Co-Existence is 1 or no Steam Edition value was found, so the
                    // Flight Simulator\10.0 key is probed here in those cases and by the block
                    // below otherwise, once per call either way.
                    try {
                        string AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", "AppPath", null);
                        if (AppPath != null) {
                            // Removes embedded null characters from the registry string, then
                            // makes sure the path ends in a backslash so the folder name can be
                            // appended; an empty string makes the index check throw, which the
                            // catch absorbs.
                            AppPath = AppPath.Replace("\0", "");
                            if (AppPath[AppPath.Length - 1] != '\\')
                                AppPath += "\\";

                            // A simulator is kept only if the aircraft folder exists inside it;
                            // every key below repeats the same check.
                            if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                                sim_paths.Add(AppPath);
                        }
                    } catch (Exception) {

                    }
                #endregion
            }

            try {
                string AppPath = null;
                // With Co-Existence 1 this reads the Steam Edition key; with only steamexists it
                // reads the Flight Simulator key the block above skipped; with neither, AppPath
                // stays null and nothing is added.
                if (msstoresim)
                    AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition\10.0", "AppPath", null);
                else if (steamexists)
                    AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", "AppPath", null);

                if (AppPath != null) {
                    AppPath = AppPath.Replace("\0", "");
                    if (AppPath[AppPath.Length - 1] != '\\')
                        AppPath += "\\";

                    if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                        sim_paths.Add(AppPath);
                }
            }
            catch (Exception) {

            }

            try {
                // Each Prepar3D key is tried in its own try, so a missing or malformed one does
                // not stop the later ones; two keys naming the same folder add it twice, and
                // panel.cfg is then copied there twice.
                string AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\LockheedMartin\Prepar3D", "AppPath", null);
                if (AppPath != null) {
                    AppPath = AppPath.Replace("\0", "");
                    if (AppPath[AppPath.Length - 1] != '\\')
                        AppPath += "\\";

                    if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                        sim_paths.Add(AppPath);
                }
            }
            catch (Exception) {
            }
            try {
                string AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v2", "AppPath", null);
                if (AppPath != null) {
                    AppPath = AppPath.Replace("\0", "");
                    if (AppPath[AppPath.Length - 1] != '\\')
                        AppPath += "\\";

                    if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                        sim_paths.Add(AppPath);
                }
            }
            catch (Exception) {
            }
            try {
                string AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v3", "AppPath", null);
                if (AppPath != null) {
                    AppPath = AppPath.Replace("\0", "");
                    if (AppPath[AppPath.Length - 1] != '\\')
                        AppPath += "\\";

                    if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                        sim_paths.Add(AppPath);
                }
            }
            catch (Exception) {
            }
            try {
                string AppPath = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v4", "AppPath", null);
                if (AppPath != null) {
                    AppPath = AppPath.Replace("\0", "");
                    if (AppPath[AppPath.Length - 1] != '\\')
                        AppPath += "\\";

                    if (Directory.Exists(AppPath + @"SimObjects\Airplanes\MV_Twinkie"))
                        sim_paths.Add(AppPath);
                }
            }
            catch (Exception) {
            }
        }

        #endregion

        #region Tab Components

        // Moves the tab control to the appropriate view
        private void SetTab(Tabs tab) {
            switch (tab) {
                
                case Tabs.Radios:
                    // Hidden, unlike Collapsed, keeps the unseen panel in layout, still taking its
                    // space.
                    stk_content_radios.Visibility = Visibility.Visible;
                    stk_content_visual.Visibility = Visibility.Hidden;

                    break;
                case Tabs.Visual:
                    stk_content_radios.Visibility = Visibility.Hidden;
                    stk_content_visual.Visibility = Visibility.Visible;

                    break;
            }

        }

        // Creates an animation on the content area when tab change occurs
        private void TabAnimation() {
            // Fades grd_content from transparent to opaque in 0.1 seconds; the click handlers
            // switch the tab first, so the new panel is what fades in.
            DoubleAnimation anim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(0.1) };
            Storyboard.SetTarget(anim, grd_content);
            Storyboard.SetTargetProperty(anim, new PropertyPath(UserControl.OpacityProperty));
            Storyboard story = new Storyboard { Children = { anim } };
            story.Begin();
        }

        // Tab change button *Radios* clicked
        private void btn_tab_radios_Click(object sender, RoutedEventArgs e) { SetTab(Tabs.Radios); TabAnimation(); }
        // Tab change button *Visual* clicked
        private void btn_tab_visual_Click(object sender, RoutedEventArgs e) { SetTab(Tabs.Visual); TabAnimation(); }

        /// <summary>
        /// Does nothing on click; the checkbox state matters only when write_settings records it.
        /// </summary>
        private void cbx_visual_coldanddark_Click(object sender, RoutedEventArgs e) { }

        private void combobox_visibility_enable_all() {
            // Assumes cmb_unit holds at least 15 items; fewer makes Items[i] throw, and any items
            // past index 14 are left as they are.
            for (int i = 0; i != 15; i++) {
                ((ComboBoxItem)cmb_unit.Items[i]).Visibility = System.Windows.Visibility.Visible;
            }
        }
        #endregion

        #region Save/Load Data from File

        // Save settings to file
        private bool write_settings() {
            try {


                // A relative path, so the folder is created under the process's current working
                // directory, the same place read_settings looks.
                string dir = "Configurations";
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Creates or overwrites PA30.ini; each checkbox becomes a Key=True/False line that
                // read_settings parses back, and an unchecked or null box is written as False.
                using (StreamWriter writefile = new StreamWriter(dir + "/PA30.ini")) {
                   

                    if (cbx_visual_coldanddark.IsChecked == true)
                        writefile.WriteLine("ColdandDark=True");
                    else writefile.WriteLine("ColdandDark=False");
                    if (cbx_visual_tiptank.IsChecked == true)
                        writefile.WriteLine("TipTanks=True");
                    else writefile.WriteLine("TipTanks=False");
                    if (cbx_autopilot.IsChecked == true)
                        writefile.WriteLine("Autopilot=True");
                    else writefile.WriteLine("Autopilot=False");


                }

                // OpenOrCreate does not truncate, but BinaryWriter writes an int as exactly four
                // bytes, so the old index is fully replaced; index 3, for example, is stored as
                // bytes 03 00 00 00.
                BinaryWriter stream = new BinaryWriter(File.Open(dir + "/PA30.privolor", FileMode.OpenOrCreate));
                stream.Write(cmb_unit.SelectedIndex);
                stream.Close();
                stream.Dispose();

                return true;
            }
            catch (Exception ex) {
                // Any failure, including one after PA30.ini was already written, is shown with the
                // exception text; btn_save_Click still goes on to copy panel.cfg.
                MessageBox.Show("There was an error saving the settings file.\r\n\r\nException text:\r\n" + ex.ToString(), "I/O Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return false;
        }

        // Read settings from file
        private bool read_settings() {
            try {
                if (File.Exists("Configurations/PA30.privolor")) {
                    BinaryReader stream = new BinaryReader(File.Open("Configurations/PA30.privolor", FileMode.OpenOrCreate));
                    // Reads the four bytes that write_settings stored; a shorter file throws
                    // EndOfStreamException, which is caught below.
                    unit = stream.ReadInt32();
                    // Clearing unitinit first means the SelectionChanged raised by the next line
                    // reaches UnitChange, which sees the index already equals unit and does
                    // nothing.
                    unitinit = false;
                    cmb_unit.SelectedIndex = unit;
                    stream.Close();
                    stream.Dispose();
                }
                // Runs even when no PA30.privolor exists; a missing PA30.ini throws here, so the
                // checkboxes keep their current state and the method returns false.
                foreach (String line in File.ReadAllLines("Configurations/PA30.ini")) {
                    String[] split = line.Split('=');
                    // Lines with no '=' or with more than one are skipped, as are unknown keys;
                    // any value other than the exact text True unchecks the box, so 'true' gives
                    // false.
                    if (split.Length == 2) {

                        switch (split[0]) {
                            case "ColdandDark": if (split[1] == "True") cbx_visual_coldanddark.IsChecked = true; else cbx_visual_coldanddark.IsChecked = false; break;
                            case "TipTanks": if (split[1] == "True") cbx_visual_tiptank.IsChecked = true; else cbx_visual_tiptank.IsChecked = false; break;
                            case "Autopilot": if (split[1] == "True") cbx_autopilot.IsChecked = true; else cbx_autopilot.IsChecked = false; break;



                        }
                    }
                }

                return true;
            }
            catch { }

            // Reached only through the empty catch, with no message shown.
            return false;
        }
        #endregion

        #region aircraftcfg Read/Write

        // Copy the selected panel configuration to panel.cfg
        public bool readwrite_aircraftcfg() {
            // Each simulator gets its own try, so a failure in one is reported and the loop moves
            // on to the next.
            foreach (String SimPath in sim_paths) {
                try {
                    String PA30Path = Path.Combine(SimPath, @"SimObjects\Airplanes\MV_Twinkie\panel\");
                    String panelconfigpath = PA30Path + @"PanelConfigs\";
                    // The order must match cmb_unit's items, because SelectedIndex picks the file
                    // by position: index 2, for example, copies F1_GNS430x2_Panel.cfg.
                    String[] files =  {
                        "MV_GNS530_430_Panel.cfg",
                        "MV_GNS530_430_WX_Panel.cfg",
                        "F1_GNS430x2_Panel.cfg",
                        "F1_GNS430x2_WX_Panel.cfg",
                        "F1_GNS530_430_Panel.cfg",
                        "F1_GNS530_430_WX_Panel.cfg",
                        "F1_GTN650x2_Panel.cfg",
                        "F1_GTN650x2_WX_Panel.cfg",
                        "F1_GTN750_650_Panel.cfg",
                        "F1_GTN750_650_WX_Panel.cfg",
                        "F1_GTN750_GNS430_Panel.cfg",
                        "F1_GTN750_GNS430_WX_Panel.cfg",
                        "RXP_430x2_Panel.cfg",
                        "RXP_430x2_WX_Panel.cfg",
                        "RXP_530_430_panel.cfg",
                        "RXP_530_430_WX_panel.cfg",
                        "NavStax_Panel.cfg",
                        "NavStax_WX_Panel.cfg",
                        "Freeradio_Panel.cfg",
                        "Freeradio_WX_Panel.cfg",
                    };
                    // If the panel folder no longer exists, that simulator is skipped with no
                    // message.
                    if (Directory.Exists(PA30Path)) {
						// SelectedIndex of -1 or beyond the array throws and is reported, leaving
						// panel.cfg unchanged.
						String source = panelconfigpath + files[cmb_unit.SelectedIndex];
						String destination = PA30Path + "panel.cfg";
						// Overwrites any existing panel.cfg; a missing source file throws and is
						// reported with the simulator's path.
						File.Copy(source,destination,true);

                    }
                }
                catch (Exception ex) {
                    MessageBox.Show("There was an error updating the panel.cfg in \"" + SimPath + "\".\r\n\r\nException text:\r\n" + ex.ToString(), "I/O Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }



            // Every path ends here with false, so the result carries no outcome; results show only
            // through the message boxes.
            return false;
        }




        // Generate the given files
        private void btn_save_Click(object sender, RoutedEventArgs e) { write_settings(); readwrite_aircraftcfg(); }

        private void UnitChange(object sender, SelectionChangedEventArgs e) {
            // Only ActivateModule's reset to 0 is reverted to the stored unit; ActivateModule then
            // sets unitinit, so the user's selections stand.
            if (!unitinit) {
                if (cmb_unit.SelectedIndex != unit) {
                    
                    // Setting the index here raises SelectionChanged again while unitinit is still
                    // false, but the index now equals unit, so the nested call does nothing.
                    this.cmb_unit.SelectedIndex = unit;
                    unitinit = true;
                }

            }
        }
        #endregion
    }

}
