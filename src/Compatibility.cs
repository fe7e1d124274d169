namespace System.Windows.Forms;

/// <summary>
/// What .NET Framework lacks of the newer Windows Forms and Process members that the program calls.
/// </summary>
public enum HighDpiMode {Unaware,SystemAware,PerMonitor,PerMonitorV2,DpiUnawareGdiScaled}

internal static class Compatibility {
    extension(Application){
        /// <summary>
        /// Mono has no DPI modes, so nothing is applied and false is returned.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode)=>false;
    }
    extension(System.Diagnostics.ProcessStartInfo start){
        /// <summary>
        /// Missing from net48's reference assemblies; sets the runtime's own property where it has one.
        /// </summary>
        public System.Text.Encoding? StandardInputEncoding {
            set=>typeof(System.Diagnostics.ProcessStartInfo).GetProperty("StandardInputEncoding")?.SetValue(start,value);
        }
    }
}
