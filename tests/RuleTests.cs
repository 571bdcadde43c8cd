/*
 * Checks the rules beneath the jobs directly against InstallEngine, SetupText and
 * RuntimeBootstrap: payload validation against its SHA-256 manifest, refusal of unsafe zip
 * entries, install refusals, message translation, and the runtime version and download host
 * checks. Zip archives are built in memory by Zip and handed through Refused to ExtractValidated.
 * Refused extracts into a fresh temporary folder, returns the IOException message and deletes the
 * folder. Tests that change the language set it back to ES.
 */
using System.IO.Compression;
using Xunit;

namespace IDriveApps.Setup.Tests;

/// <summary>The rules and error paths the jobs rest on that the self-test leaves out.</summary>
public class RuleTests
{
    [Fact]
    public void EmbeddedPayloadValidatesAndAFileOutsideTheManifestOrAMalformedLineIsRefused()
    {
        var directory=Profile.Temporary();
        try
        {
            // The payload built into Setup must extract and validate as shipped before the next
            // steps break it in two ways.
            using(var payload=typeof(InstallEngine).Assembly.GetManifestResourceStream("iDriveApps.Payload.zip")!)InstallEngine.ExtractValidated(payload,directory);
            InstallEngine.ValidatePayload(directory);
            // A file that the manifest does not list is refused.
            var extra=Path.Combine(directory,"extra.dll");File.WriteAllText(extra,"extra");
            Assert.Equal("El paquete contiene archivos fuera del manifiesto.",Assert.Throws<IOException>(()=>InstallEngine.ValidatePayload(directory)).Message);
            // With the extra file gone, a second line for the executable makes the manifest itself
            // invalid.
            File.Delete(extra);File.AppendAllText(Path.Combine(directory,"SHA256SUMS.txt"),new string('0',64)+" "+InstallEngine.Executable+"\n");
            Assert.Equal("El manifiesto SHA-256 del paquete no es válido.",Assert.Throws<IOException>(()=>InstallEngine.ValidatePayload(directory)).Message);
        }
        finally{Directory.Delete(directory,true);}
    }

    [Fact]
    public void ExtractionRefusesDuplicateSymlinkAndOversizedEntries()
    {
        // Names that differ only in case count as duplicates.
        Assert.Equal("El paquete contiene una ruta no válida o duplicada.",Refused(zip=>{zip.CreateEntry("app.exe");zip.CreateEntry("APP.exe");}));
        // An entry whose external attributes mark it as a symlink gets the same message as a bad
        // path.
        Assert.Equal("El paquete contiene una ruta no válida o duplicada.",Refused(zip=>zip.CreateEntry("link").ExternalAttributes=unchecked((int)0xA1FF0000)));
        // The declared size in the central directory (offset 24 of its record) is raised past 512 MiB.
        var bytes=Zip(zip=>zip.CreateEntry("big.bin"));var central=Enumerable.Range(0,bytes.Length-4).First(i=>BitConverter.ToUInt32(bytes,i)==0x02014b50);
        // The size is set to 512 MiB plus one byte, just past the limit; the entry is empty, so
        // the refusal rests on the declared size alone.
        BitConverter.GetBytes(512u*1024*1024+1).CopyTo(bytes,central+24);
        Assert.Equal("El contenido del instalador supera el tamaño permitido.",Refused(new MemoryStream(bytes)));
    }

    [Fact]
    public void InstallKeepsAFolderWithoutMarkerAndRefusesWhileTheAppRuns()
    {
        InProcess.Clean();
        var kept=Path.Combine(InstallEngine.InstallDirectory,"kept.txt");
        Directory.CreateDirectory(InstallEngine.InstallDirectory);File.WriteAllText(kept,"kept");
        // A folder without the marker is not taken over: Install throws, and the folder keeps its
        // one file unchanged.
        Assert.Throws<IOException>(()=>InstallEngine.Install());
        Assert.Equal(new[]{kept},Directory.GetFileSystemEntries(InstallEngine.InstallDirectory));
        Assert.Equal("kept",File.ReadAllText(kept));
        InProcess.Clean();
        // Holding the app's named mutex makes Install treat the app as running, so it refuses and
        // creates no folder.
        using var app=new Mutex(false,"SELLEVIA.MGU.Desktop");
        var running=Assert.Throws<InvalidOperationException>(()=>InstallEngine.Install());
        Assert.False(Directory.Exists(InstallEngine.InstallDirectory));
        SetupText.SetLanguage("EN");
        // The exception message is the Spanish source text, and T turns it into English once EN is
        // set.
        try{Assert.Equal("Close iDrive7-8 APPs or SELLEVIA MGU before updating. Do not interrupt an ongoing operation.",SetupText.T(running.Message));}
        finally{SetupText.SetLanguage("ES");}
    }

    [Fact]
    public void TranslationCarriesTailsAndKeepsUnknownTextAndLanguageNeedsAValue()
    {
        SetupText.SetLanguage("EN");
        try
        {
            // Variable tails such as a version or an exit code are carried into the translation;
            // text with no entry comes back unchanged.
            Assert.Equal("Downloading Microsoft .NET Desktop Runtime 10.0.1 x64…",SetupText.T("Descargando Microsoft .NET Desktop Runtime 10.0.1 x64…"));
            Assert.Equal("Microsoft .NET was not installed (exit code 1603).",SetupText.T("Microsoft .NET no se instaló (código 1603)."));
            Assert.Equal("Texto sin traducción.",SetupText.T("Texto sin traducción."));
        }
        finally{SetupText.SetLanguage("ES");}
        // --language with no value after it throws.
        Assert.Throws<ArgumentException>(()=>SetupText.Initialize(new[]{"--language"}));
    }

    [Fact]
    public void RuntimeVersionAndDownloadRulesFollowTheirComments()
    {
        // Only 10.0.x counts as the desktop runtime: neither a later minor version nor an older
        // major version does.
        Assert.True(RuntimeBootstrap.IsDesktopVersion("10.0.5"));
        Assert.False(RuntimeBootstrap.IsDesktopVersion("10.1.0"));
        Assert.False(RuntimeBootstrap.IsDesktopVersion("9.0.4"));
        // Host matching ignores case, but an explicit port or user info is refused even on an
        // allowed host.
        Assert.True(RuntimeBootstrap.AllowedDownload(new Uri("https://BUILDS.dotnet.microsoft.com/runtime.exe")));
        Assert.True(RuntimeBootstrap.AllowedDownload(new Uri("https://download.visualstudio.microsoft.com/runtime.exe")));
        Assert.False(RuntimeBootstrap.AllowedDownload(new Uri("https://builds.dotnet.microsoft.com:8443/runtime.exe")));
        Assert.False(RuntimeBootstrap.AllowedDownload(new Uri("https://user@builds.dotnet.microsoft.com/runtime.exe")));
    }

    private static byte[] Zip(Action<ZipArchive> write)
    {
        using var stream=new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, which writes the
        // central directory, so ToArray returns a complete zip.
        using(var zip=new ZipArchive(stream,ZipArchiveMode.Create,true))write(zip);
        return stream.ToArray();
    }

    private static string Refused(Action<ZipArchive> write)=>Refused(new MemoryStream(Zip(write)));

    private static string Refused(Stream zip)
    {
        var directory=Profile.Temporary();
        // Each call extracts into its own fresh folder, which is deleted afterwards even if
        // extraction wrote part of it.
        try{return Assert.Throws<IOException>(()=>InstallEngine.ExtractValidated(zip,directory)).Message;}
        finally{Directory.Delete(directory,true);}
    }
}
