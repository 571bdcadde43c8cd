// Stand-in for the Windows Script Host shell object ("WScript.Shell"), which Mono cannot create
// because it has no COM: only the members InstallEngine.Register calls. Save writes the shortcut's
// four properties as plain text instead of a .lnk file. Patches lets Type.GetTypeFromProgID and
// Marshal.ReleaseComObject accept it; Main runs Setup.exe with the patches in place.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace WindowsShell;

public sealed class Shell
{
    public Shortcut CreateShortcut(string path)=>new(path);
}

public sealed class Shortcut(string path)
{
    public string TargetPath="",WorkingDirectory="",IconLocation="",Description="";
    public void Save()=>File.WriteAllLines(path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"IconLocation="+IconLocation,"Description="+Description});
}

public static class Patches
{
    private static bool applied;

    /// <summary>Every other ProgID and every real COM object still go on to Mono as before.</summary>
    public static void Apply()
    {
        if(applied)return;applied=true;
        var harmony=new Harmony("WindowsShell");
        harmony.Patch(AccessTools.Method(typeof(System.Type),nameof(System.Type.GetTypeFromProgID),new[]{typeof(string)}),prefix:new HarmonyMethod(typeof(Patches),nameof(ProgId)));
        harmony.Patch(AccessTools.Method(typeof(Marshal),nameof(Marshal.ReleaseComObject)),prefix:new HarmonyMethod(typeof(Patches),nameof(Release)));
    }

    private static bool ProgId(string progID,ref System.Type? __result){if(progID!="WScript.Shell")return true;__result=typeof(Shell);return false;}

    private static bool Release(object o,ref int __result){if(o is not (Shell or Shortcut))return true;__result=0;return false;}

    /// <summary>WindowsShell.exe &lt;path of Setup.exe&gt; [setup arguments]: returns Setup's exit code.</summary>
    [System.STAThread]
    private static int Main(string[] args)
    {
        Apply();
        var setup=Assembly.LoadFrom(args[0]);
        // Mono does not run the module initializer (Costura's loader) of an assembly it did not start.
        RuntimeHelpers.RunModuleConstructor(setup.ManifestModule.ModuleHandle);
        return (int)setup.EntryPoint!.Invoke(null,new object[]{args.Skip(1).ToArray()})!;
    }
}
