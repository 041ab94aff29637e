using System.Collections.Generic;
using System.Windows.Media;

namespace TELRIDEX {
    /// <summary>
    /// The modules loaded from the Modules folder, in the order of their tiles.
    /// </summary>
    internal static class ModuleController {
        internal static List<Module> Modules = new List<Module>();

        internal class Module {
            internal dynamic Component;
            internal ImageSource ModuleImage;
            internal string ModuleName;
            internal string Version;
            internal string ObjectName;
        }
    }
}
