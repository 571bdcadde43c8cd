namespace IDriveApps.Setup;

/// <summary>
/// The WinForms SDK generates this class only for .NET 6+; on net48 it does the same two calls.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize(){System.Windows.Forms.Application.EnableVisualStyles();System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);}
}
