/*
 * Entry point of the setup program. It reads the arguments, then runs one of four paths: a JSON
 * self-test, an uninstall, a silent install, or the windowed installer. A named mutex allows only
 * one setup per session, and an optional parent process id makes setup first wait up to a minute
 * for that process to exit. Outside silent mode, errors appear in a message box; exit code 3 marks
 * cancellation and 1 marks other failures. SetupWindow runs the runtime check and then
 * InstallEngine.Install on a worker thread, and on success its button starts the installed app
 * instead.
 */
using System.Text.Json;

namespace IDriveApps.Setup;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // An ArgumentException while reading the arguments ends the run with code 1 before any
        // window or message box appears.
        try { SetupText.Initialize(args); } catch (ArgumentException) { return 1; }
        var testIndex=Array.IndexOf(args,"--self-test");
        // Self-test writes its result or the full exception text as JSON to the path that follows
        // the flag; a missing or unwritable path returns 1 without writing anything.
        if(testIndex>=0){if(testIndex+1>=args.Length)return 1;try{File.WriteAllText(args[testIndex+1],JsonSerializer.Serialize(InstallEngine.SelfTest()));return 0;}catch(Exception ex){try{File.WriteAllText(args[testIndex+1],JsonSerializer.Serialize(new{Error=ex.ToString()}));}catch(Exception){}return 1;}}
        // Only the silent flags are matched case-insensitively; the uninstall and restart flags
        // below must match exactly. Silent mode also suppresses the error message box.
        var silent=args.Any(v=>v.Equals("--silent",StringComparison.OrdinalIgnoreCase)||v.Equals("/VERYSILENT",StringComparison.OrdinalIgnoreCase));
        var worker=args.Contains("--uninstall-worker");
        // The worker flag implies uninstall. The worker removes files directly, while a plain
        // --uninstall asks first unless silent and then hands off through StartUninstall.
        var uninstall=worker||args.Contains("--uninstall");
        try
        {
            var waitIndex=Array.IndexOf(args,"--wait-parent");
            if(waitIndex>=0)
            {
                // The value after --wait-parent must be a positive integer that is not this
                // process's own id; otherwise the outer handler reports the error and returns 1.
                if(waitIndex+1>=args.Length||!int.TryParse(args[waitIndex+1],out var parent)||parent<=0||parent==Environment.ProcessId)throw new ArgumentException("El proceso de actualización no es válido.");
                // GetProcessById throws ArgumentException when no process has that id, which means
                // the parent already exited, so setup simply continues. A parent still running
                // after 60 000 ms aborts setup.
                try{using var parentProcess=System.Diagnostics.Process.GetProcessById(parent);if(!parentProcess.WaitForExit(60_000))throw new IOException("La aplicación sigue abierta. No se ha instalado la actualización.");}
                catch(ArgumentException){}
            }
            // The Local\ prefix scopes the mutex to the current session. WaitOne(0) does not
            // block, so a second setup fails at once, and the finally below releases only a mutex
            // already acquired.
            using var mutex=new Mutex(false,@"Local\SELLEVIA.MGU.Setup");
            if(!mutex.WaitOne(0))throw new IOException("Ya hay una instalación o actualización en curso.");
            try
            {
                // Returns 0 even when the user declines the confirmation, since nothing failed.
                if(uninstall){if(worker)InstallEngine.Uninstall();else if(silent||ConfirmUninstall())InstallEngine.StartUninstall(silent);return 0;}
                // The silent install reports no progress and runs on this thread; --restart-app
                // launches the app only after Install returns without throwing.
                if(silent){RuntimeBootstrap.EnsureAsync(null).GetAwaiter().GetResult();InstallEngine.Install(null);if(args.Contains("--restart-app"))StartApplication();return 0;}
                using var form=new SetupWindow();
                System.Windows.Forms.Application.Run(form);
                // Closing the window without installing returns 0; only a failed last attempt
                // returns 1.
                return form.InstallFailed?1:0;
            }
            finally{mutex.ReleaseMutex();}
        }
        catch(Exception ex)
        {
            if(!silent)System.Windows.Forms.MessageBox.Show(SetupText.T(ex.Message),"iDrive7-8 APPs",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
            return ex is OperationCanceledException?3:1;
        }
    }

    /// <summary>
    /// Returns true only for a click on Yes; closing the dialog by its title bar yields Cancel,
    /// which counts as No.
    /// </summary>
    private static bool ConfirmUninstall()
    {
        using var form=new System.Windows.Forms.Form{Text="iDrive7-8 APPs",ClientSize=new System.Drawing.Size(550,160),StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen,FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=new System.Drawing.Font("Segoe UI",10)};
        form.Controls.Add(new System.Windows.Forms.Label{Text=SetupText.T("¿Desinstalar iDrive7-8 APPs? Los datos, copias y ajustes se conservarán."),AutoSize=false,Location=new System.Drawing.Point(22,22),Size=new System.Drawing.Size(506,65)});
        var yes=new System.Windows.Forms.Button{Text=SetupText.T("Sí"),DialogResult=System.Windows.Forms.DialogResult.Yes,Location=new System.Drawing.Point(316,106),Size=new System.Drawing.Size(100,32)};
        var no=new System.Windows.Forms.Button{Text=SetupText.T("No"),DialogResult=System.Windows.Forms.DialogResult.No,Location=new System.Drawing.Point(428,106),Size=new System.Drawing.Size(100,32)};
        form.Controls.AddRange(new System.Windows.Forms.Control[]{yes,no});
        // Enter and Escape both choose No, so removal needs an explicit click on Yes; No also takes
        // the first focus, as a focused button takes Enter before the accept button.
        form.AcceptButton=no;form.CancelButton=no;form.ActiveControl=no;
        return form.ShowDialog()==System.Windows.Forms.DialogResult.Yes;
    }

    /// <summary>
    /// Starts the installed executable directly, without the shell, from its own folder. Disposing
    /// the Process object releases only the handle, so the app keeps running.
    /// </summary>
    internal static void StartApplication()
    {
        var start=new System.Diagnostics.ProcessStartInfo(Path.Combine(InstallEngine.InstallDirectory,InstallEngine.Executable)){UseShellExecute=false,WorkingDirectory=InstallEngine.InstallDirectory};
        using var process=System.Diagnostics.Process.Start(start);
    }
}

/// <summary>
/// Installer window. An install reports progress back to the UI thread and, once it succeeds,
/// rewires the main button to open the app.
/// </summary>
internal sealed class SetupWindow : System.Windows.Forms.Form
{
    private const string Introduction="Aplicaciones para tu BMW, desde Windows.";
    private const string InitialStatus="Se instalará para tu cuenta y creará accesos en el escritorio y en Inicio.\r\nConservará tus datos y ajustes anteriores.\r\nSi falta .NET Desktop Runtime 10 x64, se descargará de Microsoft. Windows puede solicitar permiso de administrador para ese componente.";
    private const string CompletedStatus="Instalación completada. Tus datos y ajustes se han conservado.\r\nEncontrarás iDrive7-8 APPs en el escritorio y en el menú Inicio.";

    private readonly System.Windows.Forms.Button install=new()
    {
        Text="Instalar / actualizar",
        Size=new System.Drawing.Size(205,44),
        FlatStyle=System.Windows.Forms.FlatStyle.Flat,
        BackColor=System.Drawing.Color.FromArgb(2,117,215),
        ForeColor=System.Drawing.Color.White
    };
    private readonly System.Windows.Forms.ProgressBar progress=new(){Minimum=0,Maximum=100};
    private readonly System.Windows.Forms.Label status=new(){AutoSize=false};
    private readonly System.Windows.Forms.Label intro=new(){AutoSize=true};
    private readonly System.Windows.Forms.Button close=new(){Size=new System.Drawing.Size(100,44),FlatStyle=System.Windows.Forms.FlatStyle.Flat};
    private readonly System.Windows.Forms.ComboBox language=new(){DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList,Width=124};
    /// <summary>
    /// Untranslated source text of the current status, kept so a language switch can translate it
    /// again, including install messages and error messages.
    /// </summary>
    private string statusSource=InitialStatus;
    private bool completed;
    /// <summary>
    /// True while an install runs; it blocks both the Close button and window closing.
    /// </summary>
    private bool busy;
    internal bool InstallFailed{get;private set;}

    internal SetupWindow()
    {
        Text="iDrive7-8 APPs — "+InstallEngine.Version;
        ClientSize=new System.Drawing.Size(680,390);
        FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
        MaximizeBox=false;
        Font=new System.Drawing.Font("Segoe UI",10);
        BackColor=System.Drawing.Color.FromArgb(244,246,249);
        using(var assemblyIcon=typeof(SetupWindow).Assembly.GetManifestResourceStream("iDriveApps.Icon.ico"))if(assemblyIcon!=null)Icon=new System.Drawing.Icon(assemblyIcon);
        var header=new System.Windows.Forms.Panel{Dock=System.Windows.Forms.DockStyle.Top,Height=88,BackColor=System.Drawing.Color.FromArgb(0,1,25)};
        header.Controls.Add(new System.Windows.Forms.Label{Text="iDrive7-8 APPs",ForeColor=System.Drawing.Color.White,AutoSize=true,Font=new System.Drawing.Font("Segoe UI",22,System.Drawing.FontStyle.Bold),Location=new System.Drawing.Point(28,24)});
        language.Items.AddRange(new object[]{"Español","English"});
        // Index 0 is Spanish; any language other than "ES" selects English.
        language.SelectedIndex=SetupText.Language=="ES"?0:1;
        language.Location=new System.Drawing.Point(528,31);
        language.SelectedIndexChanged+=(_,_)=>
        {
            SetupText.SetLanguage(language.SelectedIndex==0?"ES":"EN");
            RefreshLanguage();
        };
        header.Controls.Add(language);
        Controls.Add(header);
        intro.Font=new System.Drawing.Font("Segoe UI",15,System.Drawing.FontStyle.Bold);
        intro.Location=new System.Drawing.Point(28,112);
        Controls.Add(intro);
        status.SetBounds(28,160,620,106);
        Controls.Add(status);
        progress.SetBounds(28,290,624,8);
        Controls.Add(progress);
        install.Location=new System.Drawing.Point(447,320);install.Click+=Install;Controls.Add(install);
        close.Location=new System.Drawing.Point(335,320);close.Click+=(_,_)=>{if(!busy)Close();};Controls.Add(close);
        // Cancelling FormClosing also blocks the title-bar close button and Alt+F4 during an
        // install.
        FormClosing+=(_,args)=>args.Cancel=busy;
        RefreshLanguage();
    }

    /// <summary>
    /// Rebuilds all visible texts from their source strings. It runs on a language change, after
    /// success and after an error.
    /// </summary>
    private void RefreshLanguage()
    {
        intro.Text=SetupText.T(Introduction);
        status.Text=SetupText.T(statusSource);
        close.Text=SetupText.T("Cerrar");
        install.Text=SetupText.T(completed?"Abrir iDrive7-8 APPs":"Instalar / actualizar");
    }

    /// <summary>
    /// The handler is async void, so every exception is caught inside it; one escaping would reach
    /// the UI thread unhandled.
    /// </summary>
    private async void Install(object? _,EventArgs __)
    {
        // Resetting InstallFailed lets a retry after a failure count as a success.
        busy=true;install.Enabled=false;InstallFailed=false;
        // Progress created here posts callbacks to the UI thread. The IsDisposed check skips
        // reports that arrive after the form has been disposed.
        var updates=new Progress<string>(message=>{if(!IsDisposed){statusSource=message;status.Text=SetupText.T(message);}});
        var numbers=new Progress<int>(value=>{if(!IsDisposed)progress.Value=value;});
        try
        {
            if(InstallEngine.ApplicationRunning())throw new IOException("Cierra la aplicación antes de instalar o actualizar.");
            await RuntimeBootstrap.EnsureAsync(message=>((IProgress<string>)updates).Report(message));
            // Install runs on the thread pool to keep the window responsive; each callback carries
            // both a percentage and a status message.
            await Task.Run(()=>InstallEngine.Install((value,message)=>
            {
                ((IProgress<int>)numbers).Report(value);
                ((IProgress<string>)updates).Report(message);
            }));
            completed=true;statusSource=CompletedStatus;RefreshLanguage();
            // The install handler is removed before the launch handler is added, so a second click
            // opens the app rather than installing again.
            install.Click-=Install;
            install.Click+=(_,_)=>{Program.StartApplication();Close();};
        }
        catch(Exception ex)
        {
            InstallFailed=true;
            // The raw message is stored as the status source, so it is translated now and again
            // after any language switch.
            statusSource=ex.Message;RefreshLanguage();
        }
        finally{busy=false;install.Enabled=true;}
    }
}
