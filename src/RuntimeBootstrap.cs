/*
 * Makes sure a 64-bit .NET Desktop Runtime 10 is present, downloading and installing it from
 * Microsoft when it is not. EnsureAsync first asks IsInstalled. If the runtime is missing, it
 * reads the expected version, URL and SHA-512 through Source, from a JSON resource embedded in the
 * assembly. It downloads into a fresh temp folder, vetting every redirect with AllowedDownload,
 * then checks the hash and the signature before it runs the installer elevated. Failures surface
 * as exceptions with Spanish messages.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Win32;

namespace IDriveApps.Setup;

internal static class RuntimeBootstrap {
  [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  private static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);
  /// <summary>
  /// Throws IOException when the resource is missing or deserializes to null; JSON property names
  /// bind case-insensitively.
  /// </summary>
  internal static RuntimeSource Source() { using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("iDriveApps.Runtime.json") ?? throw new IOException("Falta la referencia verificada de Microsoft .NET.");
    var r = JsonSerializer.Deserialize<RuntimeSource>(s, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new IOException("La referencia de Microsoft .NET no es válida.");
    // Requires a 10.0.x version, exactly 128 hex characters for the SHA-512 digest and an allowed
    // URL; a malformed URL throws UriFormatException from the Uri constructor instead.
    if (!IsDesktopVersion(r.Version) || r.Sha512.Length != 128 || r.Sha512.Any(c => !Uri.IsHexDigit(c)) || !AllowedDownload(new Uri(r.Url))) throw new IOException("La referencia de Microsoft .NET no es válida.");
    return r; }
  /// <summary>
  /// Version.TryParse leaves Build at -1 for two-part strings, so "10.0" fails while "10.0.2"
  /// passes; "10.1.0" fails on Minor.
  /// </summary>
  internal static bool IsDesktopVersion(string value) => Version.TryParse(value, out var version) && version.Major == 10 && version.Minor == 0 && version.Build >= 0;
  /// <summary>
  /// Applied to the embedded URL and to every redirect target: absolute HTTPS on the default port,
  /// no user-info part, and one of the two hosts compared case-insensitively.
  /// </summary>
  internal static bool AllowedDownload(Uri uri) => uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) && (uri.Host.Equals("builds.dotnet.microsoft.com", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("download.visualstudio.microsoft.com", StringComparison.OrdinalIgnoreCase));
  internal static bool IsInstalled() { if (!Environment.Is64BitOperatingSystem) return false;
    using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); using var installed = hive.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64");
    var root = Path.Combine(installed?.GetValue("InstallLocation") as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"), "shared", "Microsoft.WindowsDesktop.App");
    // A version folder counts only if it is named 10.0.x and holds both PresentationFramework.dll
    // and System.Windows.Forms.dll, so an empty or partial folder is ignored.
    return Directory.Exists(root) && Directory.EnumerateDirectories(root).Any(path => IsDesktopVersion(Path.GetFileName(path)) && File.Exists(Path.Combine(path, "PresentationFramework.dll")) && File.Exists(Path.Combine(path, "System.Windows.Forms.dll"))); }
  internal static async Task EnsureAsync(Action<string>? report = null) {
    if (IsInstalled()) { report?.Invoke("Microsoft .NET Desktop Runtime 10 x64: disponible."); return; }
    if (!Environment.Is64BitOperatingSystem) throw new PlatformNotSupportedException("Se requiere Windows de 64 bits.");
    // The GUID-named folder keeps separate runs apart, and FileMode.CreateNew below refuses to
    // write into an existing file.
    var source = Source(); var dir = Path.Combine(Path.GetTempPath(), "iDrive7-8-APPs-Runtime-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); var file = Path.Combine(dir, "windowsdesktop-runtime-" + source.Version + "-win-x64.exe");
    try { report?.Invoke("Descargando Microsoft .NET Desktop Runtime " + source.Version + " x64…");
      // Automatic redirects are off so the loop below can vet each hop; the deadline token bounds
      // header waits and body reads together to six minutes.
      using var handler = new HttpClientHandler { AllowAutoRedirect = false }; using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(6) }; using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(6));
      // Follows at most three redirects: the loop stops on a non-3xx status or a 3xx without
      // Location, and otherwise resolves Location against the current URI. If the fourth response
      // is still a redirect, response ends null and the next block throws.
      var uri = new Uri(source.Url); HttpResponseMessage? response = null; for (int redirect = 0; redirect < 4; redirect++) { if (!AllowedDownload(uri)) throw new IOException("El destino de descarga no pertenece a Microsoft HTTPS."); response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token); if ((int)response.StatusCode is < 300 or >= 400 || response.Headers.Location is not { } location) break; response.Dispose(); response = null; uri = new Uri(uri, location); }
      // A declared Content-Length over 150 MiB fails early, and the running total enforces the
      // same cap when the header is absent or understated; a final 3xx without Location fails
      // EnsureSuccessStatusCode.
      using (response) { if (response is null) throw new IOException("Demasiadas redirecciones al descargar Microsoft .NET."); response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength is > 150L * 1024 * 1024) throw new IOException("La descarga de Microsoft .NET supera el límite esperado."); using var input = await response.Content.ReadAsStreamAsync(deadline.Token); using var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None); var buffer = new byte[64 * 1024]; long total = 0; int count; while ((count = await input.ReadAsync(buffer, deadline.Token)) != 0) { total += count; if (total > 150L * 1024 * 1024) throw new IOException("La descarga de Microsoft .NET supera el límite esperado."); await output.WriteAsync(buffer.AsMemory(0, count), deadline.Token); } }
      report?.Invoke("Verificando SHA-512 y firma de Microsoft…");
      // This stream stays open until the try block ends, keeping writers out while the signature
      // is checked and the installer starts; case is ignored because ToHexString emits uppercase.
      using var locked = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read); if (!Convert.ToHexString(SHA512.HashData(locked)).Equals(source.Sha512, StringComparison.OrdinalIgnoreCase)) throw new IOException("El SHA-512 del runtime de Microsoft no coincide. No se ejecutó el archivo.");
      VerifyMicrosoftSignature(file);
      report?.Invoke("Instalando Microsoft .NET Desktop Runtime. Windows puede solicitar permiso de administrador…");
      var startInfo = new ProcessStartInfo(file) { UseShellExecute = true, Verb = "runas", Arguments = "/install /quiet /norestart", WindowStyle = ProcessWindowStyle.Hidden };
      using var process = Process.Start(startInfo) ?? throw new IOException("No se pudo iniciar el instalador de Microsoft .NET.");
      // On timeout the wait throws OperationCanceledException; the installer process itself is not
      // stopped.
      using var installDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(15)); await process.WaitForExitAsync(installDeadline.Token);
      // Exit codes 0 and 3010 are accepted; any other code goes into the message, which
      // SetupText.T translates by prefix.
      if (process.ExitCode is not (0 or 3010)) throw new IOException("Microsoft .NET no se instaló (código " + process.ExitCode + ").");
      // Confirms the result on disk, so an accepted exit code alone is not enough.
      if (!IsInstalled()) throw new IOException("No se ha confirmado Microsoft .NET Desktop Runtime 10 x64. La aplicación no se ha instalado.");
    }
    catch (Win32Exception native) when (native.NativeErrorCode == 1223) { throw new OperationCanceledException("Se canceló el permiso para instalar Microsoft .NET. La aplicación no se ha instalado.", native); }
    finally { try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
  /// <summary>
  /// First requires the signer's simple name to be exactly Microsoft Corporation, then has Windows
  /// validate the file's signature through WinVerifyTrust.
  /// </summary>
  private static void VerifyMicrosoftSignature(string path) { using var certificate = X509Certificate.CreateFromSignedFile(path); using var signer = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()); if (signer.GetNameInfo(X509NameType.SimpleName, false) != "Microsoft Corporation") throw new IOException("El runtime no está firmado por Microsoft Corporation.");
    var fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), Path = path }; var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>()); Marshal.StructureToPtr(fileInfo, fileInfoPointer, false); var policy = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    var data = new WinTrustData { Size = (uint)Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, FileInfo = fileInfoPointer, StateAction = 1, ProviderFlags = 0x1000 };
    // WinTrustData carries the file info only as a raw pointer, hence the unmanaged copy above.
    // Any nonzero result fails. The finally block calls WinVerifyTrust again with the same data,
    // whose StateData the first call may fill through ref, and a changed StateAction, then frees
    // the marshaled path and buffer even when validation threw.
    try { if (WinVerifyTrust(0, ref policy, ref data) != 0) throw new IOException("Windows no valida la firma de Microsoft del runtime. No se ejecutó el archivo."); }
    finally { data.StateAction = 2; WinVerifyTrust(0, ref policy, ref data); Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer); Marshal.FreeHGlobal(fileInfoPointer); } }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WinTrustData { public uint Size; public nint PolicyCallback; public nint SipClient; public uint UiChoice; public uint RevocationChecks; public uint UnionChoice; public nint FileInfo; public uint StateAction; public nint StateData; public nint UrlReference; public uint ProviderFlags; public uint UiContext; public nint SignatureSettings; }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct WinTrustFileInfo { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint FileHandle; public nint KnownSubject; } }
