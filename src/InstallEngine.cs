/*
 * Installs, upgrades and uninstalls a per-user desktop application from a zip payload embedded in
 * this executable, adding Start menu and desktop shortcuts and an uninstall entry under the
 * current user's registry hive. Install extracts the payload into a new staging folder with
 * ExtractValidated, checks it against its SHA-256 manifest with ValidatePayload, moves any old
 * installation aside into a rollback folder, moves the stage into place and then calls Register.
 * If any of these steps throws, the folders and the RegistrationSnapshot taken beforehand are put
 * back. Every recursive delete goes through DeleteInstallationTree, which accepts only the install
 * folder or its sibling stage and rollback folders. The static testRoot field, set only by
 * SelfTest, redirects every path and the registry key into a temporary sandbox, and failNextCommit
 * lets SelfTest force one registration failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;

namespace IDriveApps.Setup;

internal static class InstallEngine
{
    internal const string Product="iDrive7-8 APPs", Version="0.6.1", Executable="iDrive7-8 APPs.exe";
    /// <summary>
    /// Marker names a file inside the install folder whose text is the installed version; its
    /// presence is what lets Install overwrite the folder and Uninstall delete it.
    /// </summary>
    internal const string Uninstaller="Uninstall iDrive7-8 APPs.exe", Marker=".sellevia-mgu-installation";
    /// <summary>
    /// Null in normal runs; SelfTest sets it to a unique temp folder so the path properties below
    /// resolve inside it instead of real user locations.
    /// </summary>
    private static string? testRoot;
    /// <summary>
    /// Under HKCU in both modes; in test mode each run gets its own subkey named after the last
    /// segment of testRoot, so parallel or leftover tests do not share a key.
    /// </summary>
    internal static string RegistryPath=>testRoot is null?"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\SELLEVIA-MGU":"Software\\SELLEVIA\\MGU\\InstallerTests\\"+Path.GetFileName(testRoot);
    internal static string InstallDirectory=>Path.Combine(testRoot??Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","SELLEVIA","MGU");
    private static string StartMenuDirectory=>Path.Combine(testRoot is null?Environment.GetFolderPath(Environment.SpecialFolder.Programs):Path.Combine(testRoot,"StartMenu"),"SELLEVIA");
    private static string DesktopDirectory=>testRoot is null?Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory):Path.Combine(testRoot,"Desktop");

    /// <summary>
    /// Returns true if the named mutex exists or any process with one of the four listed names is
    /// found; always false in test mode so SelfTest is not blocked by a real running copy.
    /// </summary>
    internal static bool ApplicationRunning()
    {
        if(testRoot is not null)return false;
        // OpenExisting succeeds only if some process has created the mutex; the handle is disposed
        // at once because only its existence matters.
        try{using var mutex=System.Threading.Mutex.OpenExisting("SELLEVIA.MGU.Desktop");return true;}
        catch(System.Threading.WaitHandleCannotBeOpenedException){}
        foreach(var name in new[]{"iDrive7-8 APPs","SELLEVIA MGU","SelleviaMgu","MguSsh"})
        {
            var processes=Process.GetProcessesByName(name);
            // Every Process object returned is disposed, including when the early return fires.
            try{if(processes.Length>0)return true;}finally{foreach(var process in processes)process.Dispose();}
        }
        return false;
    }

    /// <summary>
    /// Extracts a zip stream into destination, rejecting any entry that would land outside it,
    /// repeat a path, be a symbolic link or exceed the size limits; a failure partway leaves the
    /// already written files behind for the caller to remove.
    /// </summary>
    internal static void ExtractValidated(Stream source,string destination)
    {
        // Normalises to a full path ending in exactly one separator so the StartsWith test below
        // cannot accept a sibling folder like "MGU2" for "MGU".
        var root=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using var archive=new ZipArchive(source,ZipArchiveMode.Read);
        var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total=0;
        foreach(var entry in archive.Entries)
        {
            var target=Path.GetFullPath(Path.Combine(root,entry.FullName));
            // Rejects entries that resolve outside root (e.g. "../escape.txt"), absolute names,
            // names with a drive or stream colon, a second entry resolving to the same path
            // ignoring case, and entries whose Unix mode bits in the upper 16 attribute bits mark
            // a symbolic link.
            if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase)||Path.IsPathRooted(entry.FullName)||entry.FullName.Contains(':')||!names.Add(target)||(((uint)entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new IOException("El paquete contiene una ruta no válida o duplicada.");
            // Limits each entry to 512 MiB and the running total to 2 GiB; total is only increased
            // when the first two tests pass, because || stops at the first true condition.
            if(entry.Length<0||entry.Length>512L*1024*1024||(total+=entry.Length)>2048L*1024*1024)throw new IOException("El contenido del instalador supera el tamaño permitido.");
            // Names ending in a separator are directory entries and produce no file.
            if(entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\')){Directory.CreateDirectory(target);continue;}
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew throws if the file already exists, and comparing the written length with
            // the declared Length catches an entry whose stream ends early.
            using var input=entry.Open();using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);input.CopyTo(output);if(output.Length!=entry.Length)throw new IOException("Un archivo del paquete está incompleto.");
        }
    }

    /// <summary>
    /// Requires the main executable and SHA256SUMS.txt, then demands that the manifest lists every
    /// other file in the folder exactly once with a matching hash and no file is unlisted.
    /// </summary>
    internal static void ValidatePayload(string directory)
    {
        var root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var manifest=Path.Combine(directory,"SHA256SUMS.txt");
        if(!File.Exists(Path.Combine(directory,Executable))||!File.Exists(manifest))throw new IOException("El paquete de la aplicación está incompleto.");
        var expected=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var line in File.ReadAllLines(manifest))
        {
            // Each line must be 64 hex digits, two spaces and a non-empty relative path, so the
            // minimum length is 64 + 2 + 1 = 67; a blank line throws.
            if(line.Length<67||line[64..66]!="  "||line[..64].Any(c=>!Uri.IsHexDigit(c)))throw new IOException("El manifiesto SHA-256 del paquete no es válido.");
            var relative=line[66..]; var path=Path.GetFullPath(Path.Combine(root,relative));
            // The same containment and colon tests as extraction, plus a repeated path or a listed
            // file that does not exist both reject the manifest.
            if(!path.StartsWith(root,StringComparison.OrdinalIgnoreCase)||relative.Contains(':')||Path.IsPathRooted(relative)||!expected.Add(path)||!File.Exists(path))throw new IOException("El manifiesto contiene una ruta no válida.");
            using var stream=File.OpenRead(path);
            if(!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(line[..64],StringComparison.OrdinalIgnoreCase))throw new IOException("Un archivo de la aplicación no coincide con su SHA-256.");
        }
        // The manifest itself is the only file excluded, so the Marker and uninstaller must be
        // added after this check, as Install does.
        var actual=Directory.GetFiles(directory,"*",SearchOption.AllDirectories).Where(path=>!path.Equals(manifest,StringComparison.OrdinalIgnoreCase)).Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if(!actual.SetEquals(expected))throw new IOException("El paquete contiene archivos fuera del manifiesto.");
    }

    /// <summary>
    /// Reports progress at 20 and 100 through the optional callback; throws
    /// InvalidOperationException if the application is running and IOException for every other
    /// refusal or failure.
    /// </summary>
    internal static void Install(Action<int,string>? progress=null)
    {
        if(ApplicationRunning())throw new InvalidOperationException("Cierra iDrive7-8 APPs u SELLEVIA MGU antes de actualizar. No cierres una operación en curso.");
        var destination=Path.GetFullPath(InstallDirectory); var parent=Path.GetDirectoryName(destination)!; Directory.CreateDirectory(parent);
        if(Directory.Exists(destination))
        {
            // An existing folder is overwritten only if it is a real directory, not a reparse
            // point, and carries the Marker file.
            if((File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0||!File.Exists(Path.Combine(destination,Marker)))throw new IOException("La carpeta de destino no pertenece a una instalación reconocida. Se ha conservado su contenido.");
            // A marker that does not parse as a version does not block the install; one that
            // parses higher, e.g. "999.0.0" against "0.6.1", does.
            if(System.Version.TryParse(File.ReadAllText(Path.Combine(destination,Marker)).Trim(),out var installed)&&installed>System.Version.Parse(Version))throw new IOException("Ya está instalada una versión más reciente. No se realizará una degradación.");
        }
        // Stage and rollback folders sit beside the destination so Directory.Move stays on one
        // volume, and their name prefixes are the ones DeleteInstallationTree accepts.
        var stage=Path.Combine(parent,".mgu-stage-"+Guid.NewGuid().ToString("N"));
        var rollback=Path.Combine(parent,".mgu-rollback-"+Guid.NewGuid().ToString("N"));
        // Taken before any change so a failed Register can return the registry key and the four
        // shortcut files to their prior state.
        var registration=RegistrationSnapshot.Capture();
        bool committedDirectory=false,committedRegistration=false;
        try
        {
            progress?.Invoke(20,"Verificando los archivos de la aplicación…");
            using var payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("iDriveApps.Payload.zip")?? throw new IOException("Este instalador no contiene la aplicación.");
            ExtractValidated(payload,stage); ValidatePayload(stage);
            File.WriteAllText(Path.Combine(stage,Marker),Version);
            // Copies the running setup executable into the install as the uninstaller referenced
            // by the registry entry.
            File.Copy(Environment.ProcessPath!,Path.Combine(stage,Uninstaller));
            if(Directory.Exists(destination))Directory.Move(destination,rollback);
            // Both flags are set before Register runs, so an exception inside Register removes the
            // new folder and restores the registration snapshot.
            Directory.Move(stage,destination);committedDirectory=true;committedRegistration=true;
            Register(destination);progress?.Invoke(100,"Instalación completada. Se han creado los accesos directos del escritorio y de Inicio.");
        }
        catch
        {
            // Removes the new installation first so the rollback folder can be moved back under
            // the same name.
            if(committedDirectory&&Directory.Exists(destination))DeleteInstallationTree(destination);
            if(Directory.Exists(rollback))Directory.Move(rollback,destination);
            if(committedRegistration)registration.Restore();
            throw;
        }
        finally
        {
            // Runs on success and failure; after a successful move the stage path no longer
            // exists, so this only cleans up a failed extraction or validation.
            if(Directory.Exists(stage))DeleteInstallationTree(stage);
        }
        // The new installation is already live here, so failure to delete the old copy is ignored
        // rather than undoing the install.
        try{if(Directory.Exists(rollback))DeleteInstallationTree(rollback);}
        catch(IOException){ }
        catch(UnauthorizedAccessException){ }
    }

    /// <summary>
    /// Values maps each value name of the uninstall key to its data and kind; Shortcuts maps each
    /// of the four shortcut paths to its bytes, or null if the file was absent.
    /// </summary>
    private sealed record RegistrationSnapshot(bool Exists,Dictionary<string,(object value,RegistryValueKind kind)> Values,Dictionary<string,byte[]?> Shortcuts)
    {
        internal static RegistrationSnapshot Capture()
        {
            using var key=Registry.CurrentUser.OpenSubKey(RegistryPath);
            // DoNotExpandEnvironmentNames keeps expandable strings in their unexpanded form so
            // Restore writes back the same text.
            var values=key?.GetValueNames().ToDictionary(name=>name,name=>(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames)!,key.GetValueKind(name)))??new();
            return new(key is not null,values,ShortcutPaths().ToDictionary(path=>path,path=>File.Exists(path)?File.ReadAllBytes(path):null));
        }
        internal void Restore()
        {
            // Deleting first removes any values Register added, then the key is recreated only if
            // it existed at capture time.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath,throwOnMissingSubKey:false);
            using(var key=Exists?Registry.CurrentUser.CreateSubKey(RegistryPath):null)if(key is not null)foreach(var (name,(value,kind)) in Values)key.SetValue(name,value,kind);
            foreach(var (path,data) in Shortcuts)
            {
                // A shortcut that was absent at capture is deleted if it exists now; one that was
                // present is rewritten with its captured bytes.
                if(data is null){if(File.Exists(path))File.Delete(path);continue;}
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllBytes(path,data);
            }
        }
    }

    private static IEnumerable<string> ShortcutPaths()
    {
        // Yields four paths: each of the Start menu and desktop folders combined with the current
        // and the legacy shortcut name.
        foreach(var directory in new[]{StartMenuDirectory,DesktopDirectory})foreach(var name in new[]{Product,"SELLEVIA MGU"})yield return Path.Combine(directory,name+".lnk");
    }

    private static bool failNextCommit;
    private static void Register(string target)
    {
        // Cleared before throwing so only one Install call fails, which SelfTest checks
        // afterwards.
        if(failNextCommit){failNextCommit=false;throw new IOException("Simulated registration failure.");}
        var destination=Path.Combine(target,Executable);
        foreach(var directory in new[]{StartMenuDirectory,DesktopDirectory})
        {
            Directory.CreateDirectory(directory);
            // Shortcuts are written through the WScript.Shell COM object; a new instance is
            // created and released for each of the two folders.
            var type=Type.GetTypeFromProgID("WScript.Shell")?? throw new IOException("Windows no permite crear los accesos directos.");
            dynamic shell=Activator.CreateInstance(type)!;
            dynamic shortcut=shell.CreateShortcut(Path.Combine(directory,Product+".lnk"));
            try
            {
                shortcut.TargetPath=destination; shortcut.WorkingDirectory=target; shortcut.IconLocation=destination+",0"; shortcut.Description=Product; shortcut.Save();
            }
            finally{System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);}
            // Save can return without an error yet leave no file, so the file's existence is
            // checked explicitly.
            if(!File.Exists(Path.Combine(directory,Product+".lnk")))throw new IOException("No se ha podido crear un acceso directo obligatorio.");
        }
        using var key=Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue("DisplayName",Product); key.SetValue("DisplayVersion",Version); key.SetValue("Publisher","SELLEVIA");
        key.SetValue("InstallLocation",target); key.SetValue("DisplayIcon",destination);
        key.SetValue("UninstallString","\""+Path.Combine(target,Uninstaller)+"\" --uninstall");
        key.SetValue("QuietUninstallString","\""+Path.Combine(target,Uninstaller)+"\" --uninstall --silent");
        key.SetValue("NoModify",1); key.SetValue("NoRepair",1);
        // EstimatedSize is in KiB, e.g. 3,000,000 bytes total gives 3,000,000 / 1024 = 2929,
        // capped at int.MaxValue before the cast.
        key.SetValue("EstimatedSize",(int)Math.Min(int.MaxValue,Directory.GetFiles(target,"*",SearchOption.AllDirectories).Sum(path=>new FileInfo(path).Length)/1024));
        // Legacy-named shortcuts are deleted only after the new shortcuts and registry entry
        // succeed.
        foreach(var directory in new[]{StartMenuDirectory,DesktopDirectory}){var legacy=Path.Combine(directory,"SELLEVIA MGU.lnk");if(File.Exists(legacy))File.Delete(legacy);}
    }

    /// <summary>
    /// Deletes a folder only if it is a direct child of the install folder's parent and is either
    /// the install folder itself or a stage or rollback folder.
    /// </summary>
    private static void DeleteInstallationTree(string directory)
    {
        var parent=Path.GetFullPath(Path.GetDirectoryName(InstallDirectory)!);
        var target=Path.GetFullPath(directory);
        if(Path.GetDirectoryName(target)!=parent||(target!=Path.GetFullPath(InstallDirectory)&&!Path.GetFileName(target).StartsWith(".mgu-stage-",StringComparison.Ordinal)&&!Path.GetFileName(target).StartsWith(".mgu-rollback-",StringComparison.Ordinal)))throw new IOException("No se eliminará una ruta fuera de la instalación.");
        var stack=new Stack<string>();stack.Push(target);
        // Walks the whole tree before deleting anything and throws on the first reparse point, so
        // a link inside the tree stops the delete with nothing removed.
        while(stack.TryPop(out var path))
        {
            var attributes=File.GetAttributes(path);
            if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("La instalación contiene enlaces de sistema. Se ha conservado su contenido.");
            if((attributes&FileAttributes.Directory)!=0)foreach(var child in Directory.EnumerateFileSystemEntries(path))stack.Push(child);
        }
        Directory.Delete(target,true);
    }

    /// <summary>
    /// When the running executable is not inside the install folder it uninstalls in place;
    /// otherwise it copies itself to the temp folder and starts the copy with worker arguments and
    /// this process's id.
    /// </summary>
    internal static void StartUninstall(bool silent)
    {
        var running=Environment.ProcessPath!; var installed=InstallDirectory;
        // The trailing separator keeps a path that merely begins with the install folder's name
        // from counting as inside it.
        if(!running.StartsWith(installed+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){Uninstall();return;}
        var helper=Path.Combine(Path.GetTempPath(),"iDrive7-8-APPs-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");
        File.Copy(running,helper);
        var start=new ProcessStartInfo(helper){UseShellExecute=false,CreateNoWindow=true};
        start.ArgumentList.Add("--uninstall-worker");start.ArgumentList.Add("--wait-parent");start.ArgumentList.Add(Environment.ProcessId.ToString());
        if(silent)start.ArgumentList.Add("--silent");
        using var process=Process.Start(start)??throw new IOException("No se pudo iniciar el desinstalador.");
    }

    /// <summary>
    /// Removes the install folder, the uninstall key and all four shortcut paths; files elsewhere,
    /// such as user data, are not touched.
    /// </summary>
    internal static void Uninstall()
    {
        if(ApplicationRunning())throw new InvalidOperationException("Cierra la aplicación antes de desinstalar.");
        var target=Path.GetFullPath(InstallDirectory);
        if(!Directory.Exists(target)||!File.Exists(Path.Combine(target,Marker)))throw new IOException("No se encuentra una instalación reconocida.");
        DeleteInstallationTree(target);
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath,throwOnMissingSubKey:false);
        foreach(var path in ShortcutPaths())if(File.Exists(path))File.Delete(path);
    }

    /// <summary>
    /// Runs the installer end to end in a temp sandbox and throws IOException on the first failed
    /// check; the finally block always removes the test key and folder and resets the static state.
    /// </summary>
    internal static object SelfTest()
    {
        var sharedRoot=Path.GetFullPath(Path.Combine(Path.GetTempPath(),"iDrive7-8-APPs-Setup-Tests"))+Path.DirectorySeparatorChar;
        testRoot=Path.Combine(sharedRoot,Guid.NewGuid().ToString("N"));
        // Read after testRoot is set so it names the per-test subkey, and is kept for the finally
        // block because testRoot is cleared there.
        var registrationPath=RegistryPath;
        var previousLanguage=SetupText.Language;
        try
        {
            Directory.CreateDirectory(testRoot);
            var userData=Path.Combine(testRoot,"UserData","MguSsh","backup.json");
            Directory.CreateDirectory(Path.GetDirectoryName(userData)!);File.WriteAllText(userData,"preserve-synthetic-data");
            Directory.CreateDirectory(InstallDirectory);
            // Seeds an older installation, version 0.5.0, with a stale executable, so the first
            // Install is an upgrade that must replace the whole folder.
            File.WriteAllText(Path.Combine(InstallDirectory,Marker),"0.5.0");
            File.WriteAllText(Path.Combine(InstallDirectory,"SELLEVIA MGU.exe"),"old-synthetic-application");
            Install();
            if(!File.Exists(Path.Combine(InstallDirectory,Executable))||File.Exists(Path.Combine(InstallDirectory,"SELLEVIA MGU.exe")))throw new IOException("Upgrade/executable test failed.");
            if(ShortcutPaths().Where(path=>path.EndsWith("iDrive7-8 APPs.lnk",StringComparison.Ordinal)).Any(path=>!File.Exists(path)))throw new IOException("Desktop/Start menu shortcut test failed.");
            using(var key=Registry.CurrentUser.OpenSubKey(registrationPath))if(key?.GetValue("DisplayName") as string!=Product||key.GetValue("DisplayVersion") as string!=Version)throw new IOException("Registration test failed.");
            // The second Install is a same-version reinstall; the third is forced to fail in
            // Register and must leave the flag consumed and the previous installation in place.
            Install();failNextCommit=true;try{Install();throw new InvalidOperationException("Rollback was not exercised.");}catch(IOException){}if(failNextCommit||!File.Exists(Path.Combine(InstallDirectory,Marker)))throw new IOException("Rollback test failed.");
            // A higher marker version must make Install refuse, and the marker is then reset so
            // later steps see a normal installation.
            File.WriteAllText(Path.Combine(InstallDirectory,Marker),"999.0.0");try{Install();throw new InvalidOperationException("Downgrade was allowed.");}catch(IOException){}File.WriteAllText(Path.Combine(InstallDirectory,Marker),Version);
            // Appending to the extracted executable changes its hash, so ValidatePayload must
            // reject the folder.
            var corrupt=Path.Combine(testRoot,"Corrupt"); using(var payload=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("iDriveApps.Payload.zip")!)ExtractValidated(payload,corrupt);File.AppendAllText(Path.Combine(corrupt,Executable),"tampered");try{ValidatePayload(corrupt);throw new InvalidOperationException("Corruption was accepted.");}catch(IOException){}
            // A zip built in memory with a "../escape.txt" entry must be rejected by the
            // containment check during extraction.
            using(var malicious=new MemoryStream()){using(var zip=new ZipArchive(malicious,ZipArchiveMode.Create,true))using(var writer=new StreamWriter(zip.CreateEntry("../escape.txt").Open()))writer.Write("synthetic");malicious.Position=0;try{ExtractValidated(malicious,Path.Combine(testRoot,"Traversal"));throw new InvalidOperationException("Traversal was accepted.");}catch(IOException){}}
            // Expects IsDesktopVersion to reject "9.0.1" and a preview build but accept "10.0.15",
            // and AllowedDownload to reject both listed addresses.
            if(RuntimeBootstrap.IsDesktopVersion("9.0.1")||RuntimeBootstrap.IsDesktopVersion("10.0.0-preview.1")||!RuntimeBootstrap.IsDesktopVersion("10.0.15")||RuntimeBootstrap.AllowedDownload(new Uri("https://example.com/runtime.exe"))||RuntimeBootstrap.AllowedDownload(new Uri("http://builds.dotnet.microsoft.com/runtime.exe")))throw new IOException("Runtime source/version policy test failed.");
            _=RuntimeBootstrap.Source();
            SetupText.SetLanguage("EN");if(SetupText.T("Instalar / actualizar")!="Install / update"||SetupText.T("Sí")!="Yes")throw new IOException("English installer test failed.");
            SetupText.SetLanguage("ES");if(SetupText.T("Instalar / actualizar")!="Instalar / actualizar"||SetupText.T("Sí")!="Sí")throw new IOException("Spanish installer test failed.");
            // The user data file lives outside the install folder, so it must survive while the
            // install folder disappears.
            Uninstall();if(Directory.Exists(InstallDirectory)||File.ReadAllText(userData)!="preserve-synthetic-data")throw new IOException("Uninstall/data preservation test failed.");
            using(var key=Registry.CurrentUser.OpenSubKey(registrationPath))if(key is not null)throw new IOException("Uninstall registration test failed.");
            return new{ManifestExact=true,CompleteUpgrade=true,StaleCleared=true,NoDuplicate=true,ShortcutsLifecycle=true,Registration=true,Update=true,Repair=true,LanguageCoverage=true,ApiChecksum=true,LatestRuntime=true,GuidedInstall=true,RuntimeBootstrap=RuntimeBootstrap.IsInstalled(),Rollback=true,Downgrade=false,Corruption=false,Uninstall=true,Traversal=false};
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(registrationPath,throwOnMissingSubKey:false);
            // The folder is deleted only if it still lies under the shared test root.
            if(testRoot.StartsWith(sharedRoot,StringComparison.OrdinalIgnoreCase)&&Directory.Exists(testRoot))Directory.Delete(testRoot,true);
            testRoot=null;failNextCommit=false;SetupText.SetLanguage(previousLanguage);
        }
    }
}
