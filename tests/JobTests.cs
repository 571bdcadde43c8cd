/*
 * Drives each setup job end to end. Most tests make a throwaway Profile and run the built
 * Setup.exe under mono, either plainly or through the WindowsShell launcher where shortcuts are
 * written, then check the exit code and what was left on disk and in Mono's registry file. The
 * rest run inside the test process. They call InProcess.Clean first, so its static set-up has run,
 * and they share that process's HOME and registry, which is why each one clears the install folder
 * and uninstall key before it starts.
 */
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace IDriveApps.Setup.Tests;

/// <summary>One test a job, run as users run it where it can be.</summary>
public class JobTests
{
    [Fact]
    public void InvalidLanguageEndsWithCodeOneBeforeAnyWindow()
    {
        using var profile=new Profile();
        // Without the launcher, a language other than the accepted ones ends with exit code 1; the
        // missing install folder shows nothing was written.
        Assert.Equal(1,profile.Setup("--language","fr"));
        Assert.False(Directory.Exists(profile.InstallDirectory));
    }

    [Fact]
    public void SelfTestPasses()
    {
        using var profile=new Profile();
        var result=Path.Combine(profile.Home,"self-test.json");
        // The self-test writes its result as JSON to the given path; it passes on exit code 0 and
        // no Error property, so other content does not fail it.
        Assert.Equal(0,profile.Launch("--self-test",result));
        Assert.False(JsonDocument.Parse(File.ReadAllText(result)).RootElement.TryGetProperty("Error",out _));
    }

    [Fact]
    public void SilentInstallLeavesAppMarkerUninstallerShortcutAndUninstallKey()
    {
        using var profile=new Profile();
        Assert.Equal(0,profile.Launch("--silent"));
        Assert.True(File.Exists(Path.Combine(profile.InstallDirectory,InstallEngine.Executable)));
        // The marker file holds just the version text, which is how an install folder is told
        // apart from a foreign one (see
        // InstallKeepsAFolderWithoutMarkerAndRefusesWhileTheAppRuns).
        Assert.Equal(InstallEngine.Version,File.ReadAllText(Path.Combine(profile.InstallDirectory,InstallEngine.Marker)));
        Assert.True(File.Exists(Path.Combine(profile.InstallDirectory,InstallEngine.Uninstaller)));
        // The launcher's shortcut is a plain text file, so its TargetPath line can be matched
        // against the installed executable.
        Assert.Contains("TargetPath="+Path.Combine(profile.InstallDirectory,InstallEngine.Executable),File.ReadAllLines(profile.Desktop));
        Assert.Equal(InstallEngine.Version,profile.Registered("DisplayVersion"));
    }

    [Fact]
    public void UpdateStartedByTheAppWaitsForItsEndedParentAndRefusesABadId()
    {
        using var profile=new Profile();
        // --wait-parent needs a process id after it: a missing id or a non-numeric one such as app
        // fails with 1 and installs nothing, while the id of an already ended process lets the
        // update go ahead.
        Assert.Equal(1,profile.Launch("--silent","--wait-parent"));
        Assert.Equal(1,profile.Launch("--silent","--wait-parent","app"));
        Assert.False(Directory.Exists(profile.InstallDirectory));
        Assert.Equal(0,profile.Launch("--silent","--wait-parent",Profile.Ended()));
        Assert.Equal(InstallEngine.Version,profile.Registered("DisplayVersion"));
    }

    [Fact]
    public void UninstallRemovesTheInstallationAndKeepsData()
    {
        using var profile=new Profile();
        // The data sits outside the install folder but in the same profile, and uninstalling must
        // leave it as it was.
        var data=Path.Combine(profile.Home,".local","share","MguSsh","backup.json");
        Directory.CreateDirectory(Path.GetDirectoryName(data)!);File.WriteAllText(data,"kept");
        Assert.Equal(0,profile.Launch("--silent"));
        Assert.Equal(0,profile.Setup("--uninstall","--silent"));
        Assert.False(Directory.Exists(profile.InstallDirectory));
        Assert.Null(profile.Registered("DisplayVersion"));
        Assert.False(File.Exists(profile.Desktop));
        Assert.False(File.Exists(Path.Combine(profile.Home,"SELLEVIA",InstallEngine.Product+".lnk")));
        Assert.Equal("kept",File.ReadAllText(data));
        // A second uninstall finds nothing installed and fails with 1.
        Assert.Equal(1,profile.Setup("--uninstall","--silent"));
        Assert.Equal(0,profile.Launch("--silent"));
        // The removal worker can also be started directly on an ended parent, and it removes the
        // install just as --uninstall did.
        Assert.Equal(0,profile.Setup("--uninstall-worker","--wait-parent",Profile.Ended(),"--silent"));
        Assert.False(Directory.Exists(profile.InstallDirectory));
        // Enter pressed at once in the confirmation, handed to the focused control as the message
        // loop hands it on, chooses No; a dialog that stays open is closed on the next tick.
        Form? shown=null;
        using var enter=new System.Windows.Forms.Timer{Interval=200};
        enter.Tick+=(_,_)=>{if(shown is not null){shown.Close();return;}shown=Application.OpenForms.Cast<Form>().FirstOrDefault();var key=Message.Create(shown?.ActiveControl?.Handle??IntPtr.Zero,0x100,(IntPtr)Keys.Enter,IntPtr.Zero);shown?.ActiveControl?.PreProcessMessage(ref key);};
        enter.Start();
        // ConfirmUninstall is private, so it is reached by reflection; the call blocks in the
        // dialog while the timer ticks, and false means No.
        Assert.False((bool)typeof(Program).GetMethod("ConfirmUninstall",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)!.Invoke(null,null)!);
        // shown is set only if a tick ran during the dialog, so this line also shows that the
        // dialog was seen.
        Assert.Equal(DialogResult.No,shown!.DialogResult);
    }

    [Fact]
    public void WindowTextsFollowTheChosenLanguage()
    {
        InProcess.Clean();
        // The saved choice lives under this process's LocalApplicationData, which
        // Setup.runsettings puts in a temporary HOME; finally deletes it and pins ES, so later
        // tests start in Spanish.
        var saved=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MguSsh","language-v2.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        try
        {
            // An explicit --language decides the texts, so EN finds the English button.
            SetupText.Initialize(new[]{"--language","EN"});
            using(var window=new SetupWindow())Assert.Contains(Texts(window),text=>text=="Install / update");
            SetupText.Initialize(new[]{"--language","ES"});
            using(var window=new SetupWindow())Assert.Contains(Texts(window),text=>text=="Instalar / actualizar");
            File.WriteAllText(saved,"es");
            // With no argument, the language comes from the saved file, so the window opens in
            // Spanish.
            SetupText.Initialize(new string[0]);
            using(var window=new SetupWindow())
            {
                Assert.Contains(Texts(window),text=>text=="Aplicaciones para tu BMW, desde Windows.");
                // Setting the window's only combo box to index 1 switches the open window to
                // English without reopening it.
                Controls(window).OfType<ComboBox>().Single().SelectedIndex=1;
                Assert.Contains(Texts(window),text=>text.StartsWith("Installs for your Windows account",StringComparison.Ordinal));
            }
        }
        finally{File.Delete(saved);SetupText.SetLanguage("ES");}
    }

    [Fact]
    public void InstallFromTheWindowCompletesAndThenOpensTheApp()
    {
        // Buttons are found by their Spanish text, so the language is pinned first.
        InProcess.Clean();SetupText.SetLanguage("ES");
        using var window=new SetupWindow();
        var install=Controls(window).OfType<Button>().Single(button=>button.Text=="Instalar / actualizar");
        var poll=new System.Windows.Forms.Timer{Interval=100};
        // Once the button has turned into the open button, it is pressed: it starts the app and
        // closes the window.
        poll.Tick+=(_,_)=>{if(!install.Enabled)return;poll.Stop();if(!window.InstallFailed)install.PerformClick();else window.Close();};
        // The click runs once the window is shown, so the install runs inside Application.Run's
        // message loop. The poll waits for the button to be enabled again, which marks the end of
        // the install, and on failure it closes the window so that Run returns.
        window.Shown+=(_,_)=>{install.PerformClick();poll.Start();};
        Application.Run(window);
        Assert.False(window.InstallFailed);
        Assert.Equal("Abrir iDrive7-8 APPs",install.Text);
        var app=Path.Combine(InstallEngine.InstallDirectory,InstallEngine.Executable);
        // The app starts without the test waiting for it, so /proc is polled up to 50 times, 100
        // ms apart, for processes whose cmdline contains the installed path; the first non-empty
        // list is kept, or null after about five seconds.
        var started=Enumerable.Range(0,50).Select(_=>{Thread.Sleep(100);return Directory.GetDirectories("/proc").Where(path=>File.Exists(Path.Combine(path,"cmdline"))&&Read(Path.Combine(path,"cmdline")).Contains(app)).ToList();}).FirstOrDefault(found=>found.Count>0);
        Assert.NotNull(started);
        // Each matched process is killed so that no app outlives the test.
        foreach(var path in started)System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(path))).Kill();
    }

    [Fact]
    public async Task RuntimeCheckFindsTheRegisteredRuntimeWithoutDownloading()
    {
        InProcess.Clean();
        var reports=new List<string>();
        // The runtime is found through the registration made in InProcess's static constructor, so
        // exactly one report comes back.
        await RuntimeBootstrap.EnsureAsync(reports.Add);
        Assert.Equal(new[]{"Microsoft .NET Desktop Runtime 10 x64: disponible."},reports);
    }

    [Fact]
    public void OneRunAtATime()
    {
        InProcess.Clean();
        using var held=new ManualResetEventSlim();using var done=new ManualResetEventSlim();
        // The mutex is held on another thread because a Mutex belongs to the thread that takes it,
        // and the test thread could take it again.
        var holder=new Thread(()=>{using var mutex=new Mutex(false,@"Local\SELLEVIA.MGU.Setup");mutex.WaitOne();held.Set();done.Wait();mutex.ReleaseMutex();});
        holder.Start();held.Wait();
        // The entry point runs in-process while the mutex is held, so it must return 1 and install
        // nothing; finally lets the holder go whatever the asserts do.
        try{Assert.Equal(1,typeof(SetupWindow).Assembly.EntryPoint!.Invoke(null,new object[]{new[]{"--silent"}}));Assert.False(Directory.Exists(InstallEngine.InstallDirectory));}
        finally{done.Set();holder.Join();}
    }

    /// <summary>
    /// Depth-first list of every descendant, each child before its own children.
    /// </summary>
    private static IEnumerable<Control> Controls(Control parent)=>parent.Controls.Cast<Control>().SelectMany(child=>Controls(child).Prepend(child));
    private static List<string> Texts(Control parent)=>Controls(parent).Select(control=>control.Text).ToList();
    /// <summary>
    /// /proc entries can vanish or turn unreadable between listing and reading; they count as
    /// empty, so the search goes on.
    /// </summary>
    private static string Read(string path){try{return File.ReadAllText(path);}catch(IOException){return "";}catch(UnauthorizedAccessException){return "";}}
}
