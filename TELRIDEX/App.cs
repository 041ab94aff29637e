/*
 * Entry point that sets the allowed TLS versions, then runs the WPF application with MainWindow as
 * its first window.
 */
using System;
using System.Net;
using System.Windows;
using System.Collections.Generic;  // for List<> data type
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace TELRIDEX
{
    public class App : System.Windows.Application
    {
        [STAThread]
        public static void Main()
        {
            // Set before any window opens, so later web requests can negotiate these versions.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            App app = new App();
            app.Run(new MainWindow());
        }
    }
}
