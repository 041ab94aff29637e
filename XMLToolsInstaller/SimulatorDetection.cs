/*
 * Reads per-user registry values to find which simulators are installed and where. It returns each
 * version found, with its folder made to end in a backslash. A coexistence setting is read first,
 * because it decides whether the FSX key belongs to FSX itself or to the FSX_SE variant, and which
 * key the FSX_SE path comes from. Every lookup sits in its own try block, so one unreadable or
 * malformed entry drops only that simulator.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace XMLToolsInstaller
{
    static class SimulatorDetection
    {
        /// <summary>
        /// FSX_SE_AS_FSX marks the FSX_SE variant found under FSX's own registry key, with no
        /// separate FSX entry. FSX_SE marks it when it is set to coexist with FSX.
        /// </summary>
        internal enum SimulatorVersion
        {
            FSX,
            FSX_SE,
            FSX_SE_AS_FSX,
            P3Dv1,
            P3Dv2,
            P3Dv3,
            P3Dv4,
            P3Dv5
        }

        /// <summary>
        /// Registry.GetValue returns defaultValue for a missing value and null for a missing key.
        /// The cast turns that null into a thrown exception for int but passes it through for
        /// string.
        /// </summary>
        static T GetValue<T>(string registryKeyPath, string value, T defaultValue = default(T))
        {
            return (T)Registry.GetValue(registryKeyPath, value, defaultValue);
        }

        internal static Dictionary<SimulatorVersion, string> GetSimulatorPaths()
        {
            Dictionary<SimulatorVersion, string> simulators = new Dictionary<SimulatorVersion, string>();

            bool fsxSECoexists = false;
            bool fsxSEDetected = false;

            try
            {
                // -1 means no setting. Worked cases: no setting sets neither flag, 0 sets only
                // fsxSEDetected, and 1 sets both flags.
                int fsxSECoexistenceSetting = GetValue<int>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition", "Co-Existence", -1);

                if (fsxSECoexistenceSetting != -1)
                {
                    fsxSEDetected = true;

                    if (fsxSECoexistenceSetting == 1)
                    {
                        fsxSECoexists = true;
                    }
                }
            }
            catch { }

            // FSX is looked for only when the variant is absent or set to coexist. With setting 0
            // the FSX key belongs to the variant and is read below instead.
            if (fsxSECoexists || !fsxSEDetected)
            {
                try
                {
                    string fsx = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", "AppPath");

                    if (fsx != null)
                    {
                        // All embedded NUL characters are removed first, so the trailing-backslash
                        // check looks at the last real character.
                        fsx = fsx.Replace("\0", "");

                        // An empty value makes this index throw, and the catch skips this
                        // simulator.
                        if (fsx[fsx.Length - 1] != '\\')
                        {
                            fsx += "\\";
                        }

                        simulators.Add(SimulatorVersion.FSX, fsx);
                    }
                }
                catch { }
            }

            try
            {
                string fsxse = null;

                // With coexistence the variant has its own key. Otherwise, if it was detected, it
                // uses the FSX key and is recorded as FSX_SE_AS_FSX, so at most one FSX_SE member
                // ever appears.
                if (fsxSECoexists)
                {
                    fsxse = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator - Steam Edition\10.0", "AppPath");
                }
                else if (fsxSEDetected)
                {
                    fsxse = GetValue<string>(@"HKEY_CURRENT_USER\Software\Microsoft\Microsoft Games\Flight Simulator\10.0", "AppPath");
                }

                if (fsxse != null)
                {
                    fsxse = fsxse.Replace("\0", "");

                    if (fsxse[fsxse.Length - 1] != '\\')
                    {
                        fsxse += "\\";
                    }

                    if (!fsxSECoexists)
                    {
                        simulators.Add(SimulatorVersion.FSX_SE_AS_FSX, fsxse);
                    }
                    else
                    {
                        simulators.Add(SimulatorVersion.FSX_SE, fsxse);
                    }
                }
            }
            catch { }

            try
            {
                // Unlike the keys for later versions, this path has no space between the two words
                // after Software.
                string p3dv1 = GetValue<string>(@"HKEY_CURRENT_USER\Software\LockheedMartin\Prepar3D", "AppPath");

                if (p3dv1 != null)
                {
                    p3dv1 = p3dv1.Replace("\0", "");

                    if (p3dv1[p3dv1.Length - 1] != '\\')
                    {
                        p3dv1 += "\\";
                    }

                    simulators.Add(SimulatorVersion.P3Dv1, p3dv1);
                }
            }
            catch { }

            try
            {
                string p3dv2 = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v2", "AppPath");

                if (p3dv2 != null)
                {
                    p3dv2 = p3dv2.Replace("\0", "");

                    if (p3dv2[p3dv2.Length - 1] != '\\')
                    {
                        p3dv2 += "\\";
                    }

                    simulators.Add(SimulatorVersion.P3Dv2, p3dv2);
                }
            }
            catch { }

            try
            {
                string p3dv3 = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v3", "AppPath");

                if (p3dv3 != null)
                {
                    p3dv3 = p3dv3.Replace("\0", "");

                    if (p3dv3[p3dv3.Length - 1] != '\\')
                    {
                        p3dv3 += "\\";
                    }

                    simulators.Add(SimulatorVersion.P3Dv3, p3dv3);
                }
            }
            catch { }

            try
            {
                string p3dv4 = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v4", "AppPath");

                if (p3dv4 != null)
                {
                    p3dv4 = p3dv4.Replace("\0", "");

                    if (p3dv4[p3dv4.Length - 1] != '\\')
                    {
                        p3dv4 += "\\";
                    }

                    simulators.Add(SimulatorVersion.P3Dv4, p3dv4);
                }
            }
            catch { }

            try
            {
                string p3dv5 = GetValue<string>(@"HKEY_CURRENT_USER\Software\Lockheed Martin\Prepar3D v5", "AppPath");

                if (p3dv5 != null)
                {
                    p3dv5 = p3dv5.Replace("\0", "");

                    if (p3dv5[p3dv5.Length - 1] != '\\')
                    {
                        p3dv5 += "\\";
                    }

                    simulators.Add(SimulatorVersion.P3Dv5, p3dv5);
                }
            }
            catch { }

            // An empty map means nothing was found, and PopulateSims then leaves every checkbox
            // hidden.
            return simulators;
        }
    }
}
