using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IDriveApps.Setup.Tests;

/// <summary>
/// A temporary HOME and Mono registry for runs of the built Setup.exe under mono, as users start
/// it: plainly, or through the WindowsShell launcher where it creates shortcuts.
/// </summary>
internal sealed class Profile : IDisposable
{
    internal static readonly string Output=AppDomain.CurrentDomain.BaseDirectory;
    internal readonly string Home=Directory.CreateDirectory(Temporary()).FullName;
    internal string Registry=>Path.Combine(Home,"machine-registry");
    internal string InstallDirectory=>Path.Combine(Home,".local","share","Programs","SELLEVIA","MGU");
    internal string Desktop=>Path.Combine(Home,"Desktop",InstallEngine.Product+".lnk");

    internal Profile(){RegisterRuntime(Registry);}
    public void Dispose()=>Directory.Delete(Home,true);

    /// <summary>The README's step that registers the runtime stand-in in the given machine registry.</summary>
    internal static void RegisterRuntime(string registry)=>Assert.Equal(0,Run("bash",new[]{Path.GetFullPath(Path.Combine(Output,"../../../../stubs/dotnet/register.sh"))},registry,null));

    internal int Setup(params string[] args)=>Run("mono",args.Prepend(Path.Combine(Output,"Setup.exe")),Registry,Home);
    internal int Launch(params string[] args)=>Run("mono",args.Prepend(Path.Combine(Output,"Setup.exe")).Prepend(Path.Combine(Output,"WindowsShell.exe")),Registry,Home);

    /// <summary>A value of the HKCU uninstall key, read from the file in which Mono keeps it.</summary>
    internal string? Registered(string name)
    {
        var values=Path.Combine(Home,".mono","registry","CurrentUser","software","microsoft","windows","currentversion","uninstall","sellevia-mgu","values.xml");
        return File.Exists(values)?XDocument.Load(values).Root!.Elements("value").SingleOrDefault(value=>(string)value.Attribute("name")==name)?.Value:null;
    }

    /// <summary>A fresh path under the tests' own temporary folder.</summary>
    internal static string Temporary()=>Path.Combine(Path.GetTempPath(),"idrive-setup-tests",Guid.NewGuid().ToString("N"));

    /// <summary>Starts a process and waits for it; a given home is also its working directory, which takes the relative Start menu folder.</summary>
    private static int Run(string file,IEnumerable<string> args,string registry,string? home)
    {
        var start=new ProcessStartInfo(file,string.Join(" ",args.Select(arg=>"\""+arg+"\""))){UseShellExecute=false,WorkingDirectory=home??Output};
        start.EnvironmentVariables["MONO_REGISTRY_PATH"]=registry;
        if(home is not null)start.EnvironmentVariables["HOME"]=home;
        using var process=Process.Start(start)!;
        if(!process.WaitForExit(120_000)){process.Kill();throw new TimeoutException(file+" "+start.Arguments);}
        return process.ExitCode;
    }

    /// <summary>The id of a process that has already ended.</summary>
    internal static string Ended(){using var process=Process.Start(new ProcessStartInfo("true"){UseShellExecute=false})!;process.WaitForExit();return process.Id.ToString();}
}

/// <summary>
/// The test process itself: its HOME and Mono registry come from Setup.runsettings. The shortcut
/// stand-in is patched in and the runtime stand-in registered once, before any registry read.
/// </summary>
internal static class InProcess
{
    static InProcess()
    {
        if(!Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).StartsWith(Path.GetTempPath(),StringComparison.Ordinal))throw new InvalidOperationException("Run the tests with Setup.runsettings, so HOME is a temporary folder.");
        WindowsShell.Patches.Apply();
        Profile.RegisterRuntime(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")!);
    }

    /// <summary>Removes what an earlier install in this process left; each in-process test calls it first, so the set-up above has run.</summary>
    internal static void Clean()
    {
        if(Directory.Exists(InstallEngine.InstallDirectory))Directory.Delete(InstallEngine.InstallDirectory,true);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(InstallEngine.RegistryPath,throwOnMissingSubKey:false);
    }
}
