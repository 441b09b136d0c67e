using System.Windows.Forms;
using Foundation.Installer;

namespace WizardExample;

/// <summary>
/// Example: builds a descriptor, a runtime context and the setup wizard as a setup program does, and
/// runs it. Usage: WizardExample.exe &lt;payload.zip&gt; [install-dir].
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: WizardExample.exe <payload.zip> [install-dir]");
            return 2;
        }

        string root = Path.Combine(Path.GetTempPath(), "WizardExample");
        var descriptor = new InstallerAppDescriptor("WizardExample", "Wizard Example", "Example", "1.0.0");
        var ctx = new InstallerRuntimeContext(Path.Combine(root, "data"), null, null, false, descriptor.EnvPrefix);
        string installDir = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(root, "data", "installed-app");

        Application.EnableVisualStyles();
        using var form = new InstallerWizardForm(new InstallerEngine(descriptor, ctx, typeof(Program).Assembly), ctx,
            initialInstallDir: installDir, externalPayloadPath: Path.GetFullPath(args[0]), initialCreateShortcuts: false);
        Application.Run(form);
        return form.ExitCode;
    }
}
