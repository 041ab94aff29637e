/*
 * Hosts plug-in modules in one borderless window. The constructor moves the working directory to a
 * folder under local application data, extracts a native library and loads qualifying DLLs from
 * Modules into ModuleController.Modules. On load the window either activates a sole module or
 * builds a tile menu whose buttons pass module indexes to ActivateModule. Activating a module
 * starts a background check that compares local version XML files with online copies. When a newer
 * version is found, the worker leaves a URL and target path in shared fields, and its completion
 * handler builds a FileDownload that the update panel's buttons start, stop or discard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.ComponentModel;

namespace TELRIDEX {
    public partial class MainWindow:Window {
        /// <summary>
        /// Four-part dotted version used to compare the local and online version strings during the
        /// update check.
        /// </summary>
        internal class CVersion {
            internal int Major;
            internal int Minor;
            internal int Revision;
            internal int Build;
            /// <summary>
            /// Succeeds only for exactly four integer parts. On failure the fields keep whatever
            /// was parsed so far. For example, "1.2.x.4" leaves Major 1 and Minor 2, and TryParse
            /// zeroes Revision, while Build keeps its prior value. "1.2.3" sets nothing.
            /// </summary>
            internal bool Parse(string str) {
                try {
                    string[] split = str.Split('.');
                    if(split.Length == 4) {
                        if(int.TryParse(split[0], out Major) && int.TryParse(split[1], out Minor) && int.TryParse(split[2], out Revision) && int.TryParse(split[3], out Build)) {
                            return true;
                        }
                    }
                } catch { }
                return false;
            }
            internal CVersion(string populate = "") {
                Parse(populate);
            }
            internal bool IsNewerThan(CVersion OtherVersion) {
                if(Major < OtherVersion.Major) return false;
                else if(Major > OtherVersion.Major) return true;
                else {
                    if(Minor < OtherVersion.Minor) return false;
                    else if(Minor > OtherVersion.Minor) return true;
                    else {
                        if(Revision < OtherVersion.Revision) return false;
                        else if(Revision > OtherVersion.Revision) return true;
                        else {
                            if(Build < OtherVersion.Build) return false;
                            else if(Build > OtherVersion.Build) return true;
                            else return false;
                        }
                    }
                }
            }
            public override string ToString() {
                return Major.ToString() + "." + Minor.ToString() + "." + Revision.ToString() + "." + Build.ToString();
            }
        }
        /// <summary>
        /// Created by the update check's completion handler and held so the update panel's Yes,
        /// Cancel and No buttons act on the same download.
        /// </summary>
        private FileDownload update_download;
        /// <summary>
        /// Relative path under Downloads, written on the worker thread in Bkgwkr_update_DoWork and
        /// read on the UI thread after the worker completes.
        /// </summary>
        private string update_download_location;
        private string update_download_url;
        private BackgroundWorker bkgwkr_update;

        /// <summary>
        /// Copies a resource packed into the application to a file. With overwrite false an
        /// existing target is kept untouched. The whole resource is read into one buffer sized to
        /// the stream length.
        /// </summary>
        public static void ExtractFileFromResources(string filename, string location, bool overwrite) {
            if(!overwrite && File.Exists(location)) return;
            Stream stream = Application.GetResourceStream(new Uri("pack://application:,,,/" + filename)).Stream;
            if(stream != null) {
                if(overwrite && File.Exists(filename)) File.Delete(filename);
                BinaryReader br = new BinaryReader(stream);
                BinaryWriter bw = new BinaryWriter(new FileStream(location, FileMode.Create));
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                bw.Write(buffer);
                br.Close();
                bw.Close();
                stream.Close();
            }
        }
        public MainWindow () {
            this.InitializeComponent();

            update_download_location = "";
            update_download_url = "";
            bkgwkr_update = new BackgroundWorker();
            bkgwkr_update.DoWork += Bkgwkr_update_DoWork;
            bkgwkr_update.RunWorkerCompleted += Bkgwkr_update_RunWorkerCompleted;

            // Every later relative path (the native library, Modules, Versions, Downloads)
            // resolves under this folder once it becomes the current directory.
            string dir_Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELRIDEX");
            if(!Directory.Exists(dir_Root)) {
                try {
                    Directory.CreateDirectory(dir_Root);
                } catch(Exception exc) {
                    MessageBox.Show("An error occured initializing the working environment of the application.\r\n\r\nException Text:\r\n" + exc.ToString(), "File I/O Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.Close();
                    return;
                }
            }
            Directory.SetCurrentDirectory(dir_Root);
            try {
                // Extract required native functions library.
                ExtractFileFromResources("UnmanagedFunctions.dll", "UnmanagedFunctions.dll", false);
            } catch(Exception e) {
                MessageBox.Show("An error occured while attempting to load required resources.\r\n\r\nException text:\r\n" + e.ToString(), "Load Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.Close();
                return;
            }

            // Load modules
            if(Directory.Exists("Modules")) {
                List<string> names = new List<string>();
                foreach(string string_current in Directory.GetFiles("Modules")) {
                    if(string_current.ToLower().EndsWith(".dll")) {
                        try {
                            // LoadFile needs an absolute path, and GetFiles returned a path
                            // relative to the current directory, hence the prefix.
                            Assembly assembly = Assembly.LoadFile(Environment.CurrentDirectory + "\\" + string_current);
                            // One try block covers every type in the assembly, so an exception
                            // from one type skips the remaining types of that DLL.
                            foreach(Type type_current in assembly.GetExportedTypes()) {
                                // Exported helper types that cannot be created or hold no ContentGrid are not modules.
                                if(type_current.IsAbstract || type_current.GetConstructor(Type.EmptyTypes) == null || type_current.GetMember("ContentGrid").Length == 0) continue;
                                // dynamic lets the module's GetImage, GetName, GetObjectName,
                                // ActivateModule and Cleanup members be called without a shared
                                // interface.
                                dynamic dyn_current = Activator.CreateInstance(type_current);
                                if(dyn_current.ContentGrid != null) {
                                    // VAMS module
                                    ModuleController.Module module = new ModuleController.Module();
                                    module.Component = dyn_current;
                                    module.ModuleImage = dyn_current.GetImage();
                                    module.ModuleName = dyn_current.GetName();
                                    module.Version = assembly.GetName().Version.ToString();
                                    module.ObjectName = dyn_current.GetObjectName();
                                    // The duplicate check runs before the file-name check, and
                                    // names are recorded only for accepted modules, so a module in
                                    // a wrongly named file neither registers nor blocks a later
                                    // one.
                                    if(!names.Contains(module.ObjectName)) {
                                        // A module is accepted only from a file named after its
                                        // object name, compared case-insensitively. For example,
                                        // object name "Radar" must come from "Modules\radar.dll";
                                        // otherwise it is skipped without a message.
                                        if(string_current.Replace("Modules\\", "").ToLower() == module.ObjectName.ToLower() + ".dll") {
                                            ModuleController.Modules.Add(module);
                                            names.Add(module.ObjectName);
                                        }
                                    } else {
                                        MessageBox.Show("A duplicate \"" + module.ObjectName + "\" module was found at \"" + Environment.CurrentDirectory + "\\" + string_current + "\". The system will ignore it.", "Duplicate Module", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                    }
                                }
                            }
                        } catch(Exception exc) {
                            MessageBox.Show("There was an exception loading the module at \"" + Environment.CurrentDirectory + "\\" + string_current + "\".\r\n\r\nException text:\r\n" + exc.ToString(), "Module Load Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                    }
                }
            }

            // Both overlays start offset below the 45-unit header, collapsed and transparent until
            // their storyboards run. The update overlay also ignores hit testing so it does not
            // catch clicks while hidden.
            grd_selectaddonoverlay.Margin = new Thickness(0, 45, 0, 0);
            grd_selectaddon.Height = 0;
            grd_selectaddonoverlay.Opacity = 0;
            grd_updateoverlay.Margin = new Thickness(0, 45, 0, 0);
            grd_update.Height = 0;
            grd_updateoverlay.Opacity = 0;
            grd_updateoverlay.IsHitTestVisible = false;
        }
        /// <summary>
        /// Dispatcher.Invoke runs the handler on the UI thread, so it works whichever thread raises
        /// the event. A completed download is launched and the window closes. A failed launch or
        /// download hides the panel.
        /// </summary>
        private void update_download_OnStatusChange(object sender, FileDownload.FileDownloadStatusChange completion) {
            this.Dispatcher.Invoke((Action)(() => {
                switch(completion) {
                    case FileDownload.FileDownloadStatusChange.Complete:
                        try {
                            Process.Start(update_download_location);
                            this.Close();
                        } catch {
                            MessageBox.Show("There was a problem opening the downloaded update.");
                            HideUpdate();
                        }
                        break;
                    case FileDownload.FileDownloadStatusChange.Exception:
                        MessageBox.Show("There was a problem opening the downloaded update.");
                        HideUpdate();
                        break;
                    case FileDownload.FileDownloadStatusChange.Stop:
                        HideUpdate();
                        break;
                }
            }));
        }
        /// <summary>
        /// Lays the modules out three per row in list order, adding a 159-unit row whenever a new
        /// row starts. For example, index 4 lands in row 1, column 1. Each button's Tag holds its
        /// module's index for btn_Click.
        /// </summary>
        private void PopulateAddonMenu() {
            int _grid_row = 0;
            int _grid_col = 0;
            for(int i = 0, l = ModuleController.Modules.Count; i < l; i++) {
                if((i % 3) == 0) {
                    RowDefinition rdef = new RowDefinition();
                    rdef.Height = new GridLength(159);
                    this.grd_grd_addonlist.RowDefinitions.Add(rdef);
                }
                Grid grd_bk = new Grid();
                grd_bk.Margin = new Thickness(10, 10, 10, 10);
                grd_bk.VerticalAlignment = VerticalAlignment.Center;
                grd_bk.Background = new SolidColorBrush(Colors.White);
                grd_bk.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetRow(grd_bk, _grid_row);
                Grid.SetColumn(grd_bk, _grid_col);

                Image img = new Image();
                img.IsHitTestVisible = false;
                img.HorizontalAlignment = HorizontalAlignment.Center;
                img.VerticalAlignment = VerticalAlignment.Top;
                img.Width = 237;
                img.Height = 110;
                img.Source = ModuleController.Modules[i].ModuleImage;
                grd_bk.Children.Add(img);

                Button btn = new Button();
                btn.Content = ModuleController.Modules[i].ModuleName;
                btn.Foreground = new SolidColorBrush(Colors.White);
                btn.Background = new SolidColorBrush(Color.FromArgb(255, 245, 131, 4));
                btn.BorderThickness = new Thickness(0, 0, 0, 0);
                btn.FontSize = 16;
                btn.HorizontalAlignment = HorizontalAlignment.Stretch;
                btn.VerticalAlignment = VerticalAlignment.Stretch;
                btn.Style = (Style)this.FindResource("btn_addons");
                btn.Tag = i;
                btn.Click += btn_Click;
                Grid.SetRow(btn, 2);
                grd_bk.Children.Add(btn);
                this.grd_grd_addonlist.Children.Add(grd_bk);
                if(_grid_col == 2) {
                    _grid_row++;
                    _grid_col = 0;
                } else {
                    _grid_col++;
                }
            }
        }
        /// <summary>
        /// Closes the quick-access menu before activating, so the chosen module's content is not
        /// covered by the overlay.
        /// </summary>
        void btn_Click(object sender, RoutedEventArgs e) {
            this.btn_quickaccess.IsChecked = false;
            this.ToggleQuickAccess();
            this.ActivateModule((int)((Button)e.OriginalSource).Tag);
        }
        /// <summary>
        /// Plain GET that returns the response body, or null on any failure. The update check
        /// relies on that null to make parsing throw and skip the file. The timeout is 60 seconds,
        /// and an empty WebProxy sends the request without a proxy.
        /// </summary>
        internal static string CWebRequest(Uri uri) {
            string ret = null;
            try {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(uri);
                web.ProtocolVersion = HttpVersion.Version10;
                web.ServicePoint.ConnectionLimit = 1;
                web.UserAgent = "Pelleno Addon Manager";
                web.Timeout = 60000;
                web.Proxy = new WebProxy();
                web.KeepAlive = false;
                web.Credentials = CredentialCache.DefaultCredentials;
                using(HttpWebResponse response = (HttpWebResponse)web.GetResponse()) {
                    using(Stream s = response.GetResponseStream()) {
                        using(StreamReader read = new StreamReader(s)) {
                            ret = read.ReadToEnd();
                        }
                    }
                }
            } catch { }
            return ret;
        }
        /// <summary>
        /// The module's own ActivateModule runs first, so if it throws, the current content stays
        /// in place and only the error box appears. The update check starts only when no check is
        /// running. A module activated during another module's check is therefore not checked.
        /// </summary>
        void ActivateModule(int ModuleIndex) {
            try {
                ModuleController.Modules[ModuleIndex].Component.ActivateModule();
                grd_welcome.Visibility = Visibility.Collapsed;
                this.grd_content.Children.Clear();
                txt_addonname.Text = ModuleController.Modules[ModuleIndex].ModuleName;
                this.grd_content.Children.Add(ModuleController.Modules[ModuleIndex].Component.ContentGrid);
                (this.Resources["ShowContent"] as Storyboard).Begin();
                if(!this.bkgwkr_update.IsBusy) {
                    this.bkgwkr_update.RunWorkerAsync(ModuleController.Modules[ModuleIndex].ObjectName);
                }
            } catch(Exception exc) {
                MessageBox.Show("The module you attempted to activate caused an error. This can be due to out of date or invalid modules.\r\n\r\nException text:\r\n" + exc.ToString(), "Module Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// For each local XML file in Versions\&lt;ObjectName&gt;, fetches the file with the same
        /// name online and compares their Version elements. Any failure on one file only moves on
        /// to the next, and a missing folder ends the check silently. The first newer version sets
        /// Result and the shared URL and path, removes a stale installer and stops the loop. If
        /// none is found, Result stays null.
        /// </summary>
        private void Bkgwkr_update_DoWork(object sender, DoWorkEventArgs e) {
            try {
                foreach(string _path in Directory.GetFiles("Versions\\" + (string)e.Argument)) {
                    try {
                        var xml_local = XElement.Load(_path);
                        var xml_online = XElement.Parse(CWebRequest(new Uri("https://pelleno.example/flight/TELRIDEX/Versions/" + (string)e.Argument + "/" + System.IO.Path.GetFileName(_path))));
                        string ver_local = xml_local.Element("Version").Value;
                        string ver_online = xml_online.Element("Version").Value;
                        CVersion Local = new CVersion(ver_local);
                        CVersion Online = new CVersion(ver_online);
                        if(Online.IsNewerThan(Local)) {
                            e.Result = true;
                             update_download_url = xml_online.Element("Url").Value;
                             update_download_location = "Downloads\\" + (string)e.Argument + ".exe";
                            if(File.Exists(update_download_location)) File.Delete(update_download_location);
                            break;
                        }
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Error is null in practice because DoWork catches everything, so Result alone signals an
        /// update. The download is only prepared here and starts when the user confirms.
        /// </summary>
        private void Bkgwkr_update_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if(e.Error == null) {
                if(e.Result != null) {
                    update_download = new FileDownload(new Uri(update_download_url), update_download_location);
                    update_download.OnStatusChange += update_download_OnStatusChange;
                    update_download.OnProgressChanged += update_download_OnProgressChanged;
                    pbr_update_download.Value = 0;
                    ShowUpdate();
                }
            }
        }

        /// <summary>
        /// Marshals progress to the UI thread before touching the progress bar.
        /// </summary>
        private void update_download_OnProgressChanged(object sender, int progress) {
            this.Dispatcher.Invoke((Action)(() => {
                pbr_update_download.Value = progress;
            }));
        }

        /// <summary>
        /// The checked state of the quick-access button is the source of truth. Callers set it
        /// before calling, and the overlay takes clicks only while shown.
        /// </summary>
        private void ToggleQuickAccess() {
            if(this.btn_quickaccess.IsChecked == true) {
                grd_selectaddonoverlay.IsHitTestVisible = true;
                (this.Resources["QuickAccessShow"] as Storyboard).Begin();
            } else {
                grd_selectaddonoverlay.IsHitTestVisible = false;
                (this.Resources["QuickAccessHide"] as Storyboard).Begin();
            }
        }

        /// <summary>
        /// Resets the panel to its notification view, since a previous run may have left the
        /// downloading view visible.
        /// </summary>
        private void ShowUpdate() {
            grd_update_notification.Visibility = Visibility.Visible;
            grd_update_downloading.Visibility = Visibility.Collapsed;
            this.grd_updateoverlay.IsHitTestVisible = true;
            (this.Resources["UpdateShow"] as Storyboard).Begin();
        }
        private void HideUpdate() {
            this.grd_updateoverlay.IsHitTestVisible = false;
            (this.Resources["UpdateHide"] as Storyboard).Begin();
        }

        private void grd_header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.DragMove();
        }
        private void btn_close_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
        private void btn_minimize_Click(object sender, RoutedEventArgs e) {
            this.WindowState = WindowState.Minimized;
        }
        private void btn_quickaccess_Click(object sender, RoutedEventArgs e) {
            this.ToggleQuickAccess();
        }
        private void wnd_main_Loaded(object sender, RoutedEventArgs e) {
            // A single module opens directly, with no menu and a disabled quick-access button. Any
            // other count, including zero, plays the welcome animation and then opens the menu.
            // The menu is filled immediately, so tiles exist before the overlay appears.
            if(ModuleController.Modules.Count == 1) {
                this.grd_selectaddonoverlay.Visibility = Visibility.Collapsed;
                this.ActivateModule(0);
                this.btn_quickaccess.IsEnabled = false;
            } else {
                this.grd_main.ClipToBounds = true;
                this.txt_welcome_instructions.Opacity = 0;
                Storyboard stb = this.Resources["Welcome"] as Storyboard;
                stb.Completed += (evtSender, evtE) => {
                    this.btn_quickaccess.IsChecked = true;
                    ToggleQuickAccess();
                };
                stb.Begin();
                this.PopulateAddonMenu();
            }
        }
        private void btn_selectaddon_select_Click(object sender, RoutedEventArgs e) {
            this.btn_quickaccess.IsChecked = false;
            this.ToggleQuickAccess();
        }
        private void wnd_main_Activated(object sender, EventArgs e) {
            // The active look uses opaque white and a stronger shadow. Deactivated below drops to
            // alpha 128 of 255 and a softer shadow.
            this.shd_window.Opacity = 0.4;
            this.shd_window.BlurRadius = 12;
            this.txt_wndtitle.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            this.lin_x1.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            this.lin_x2.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            this.rct_minimize.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            this.img_quickaccess_icon.Opacity = 1;
        }

        private void wnd_main_Deactivated(object sender, EventArgs e) {
            this.shd_window.Opacity = 0.3;
            this.shd_window.BlurRadius = 8;
            this.txt_wndtitle.Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            this.lin_x1.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            this.lin_x2.Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            this.rct_minimize.Fill = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255));
            this.img_quickaccess_icon.Opacity = 0.5;
        }

        private void wnd_main_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Cleanup failures are swallowed so that one module cannot stop the others from
            // cleaning up or block closing.
            foreach(ModuleController.Module mod in ModuleController.Modules) {
                try {
                    mod.Component.Cleanup();
                } catch { }
            }
            ModuleController.Modules.Clear();
        }

        /// <summary>
        /// Switches to the progress view and ensures Downloads exists before the prepared download
        /// starts.
        /// </summary>
        private void btn_update_yes_Click(object sender, RoutedEventArgs e) {
            grd_update_downloading.Visibility = Visibility.Visible;
            grd_update_notification.Visibility = Visibility.Collapsed;
            try {
                System.IO.Directory.CreateDirectory("Downloads");
            } catch { }
            this.update_download.Start();
        }

        /// <summary>
        /// Discards the pending update so a later check starts from empty state.
        /// </summary>
        private void btn_update_no_Click(object sender, RoutedEventArgs e) {
            this.HideUpdate();
            update_download_url = "";
            update_download_location = "";
            this.update_download = null;
        }

        /// <summary>
        /// Stopping raises a Stop status, which the status handler turns into hiding the panel.
        /// </summary>
        private void btn_update_cancel_Click(object sender, RoutedEventArgs e) {
            this.update_download.Stop(false);
        }
    }
}
