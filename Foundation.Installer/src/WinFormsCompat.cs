// The .NET Core-only Windows Forms members the installer calls, supplied for net48 (Mono) as C# 14
// extension members in the framework's own namespace, so no caller changes.
namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        PerMonitorV2
    }

    public static class WinFormsCompat
    {
        extension(Application)
        {
            /// <summary>net48 takes its DPI mode from the app manifest: nothing to set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }

        extension(TextBox textBox)
        {
            /// <summary>net48 text boxes show no placeholder.</summary>
            public string PlaceholderText { set { } }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48 dialogs always show the description inside the dialog.</summary>
            public bool UseDescriptionForTitle { set { } }
        }
    }
}
