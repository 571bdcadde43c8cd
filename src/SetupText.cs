/*
 * Chooses the setup's display language and turns its Spanish strings into English. Initialize
 * starts from the installed UI culture, then a small persisted file, then a --language argument,
 * each later source overriding the earlier one, and stores the result through SetLanguage. T then
 * maps any Spanish message, including those thrown by RuntimeBootstrap, to English when the
 * language is EN. Spanish text is the key everywhere, so a message edited in one place but not in
 * the dictionary falls through untranslated.
 */
using System.Globalization;

namespace IDriveApps.Setup;

/// <summary>
/// Static and process-wide: every caller shares one Language value, so changing it affects all
/// later T calls.
/// </summary>
internal static class SetupText {
  /// <summary>
  /// Holds only "ES" or "EN", because the private setter leaves SetLanguage as the only writer; ES
  /// applies until Initialize runs.
  /// </summary>
  internal static string Language { get; private set; } = "ES";
  /// <summary>
  /// Keys must match the Spanish source text exactly, including \r\n breaks, accents and the single
  /// ellipsis character, because lookup is ordinal. A missing key is not an error: T returns the
  /// Spanish text. Two messages with variable endings are not listed here and are handled by prefix
  /// in T instead.
  /// </summary>
  private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal) {
    ["Instalar / actualizar"] = "Install / update", ["Cerrar"] = "Close", ["Sí"] = "Yes", ["No"] = "No",
    ["Aplicaciones para tu BMW, desde Windows."] = "Applications for your BMW, from Windows.",
    ["Se instalará para tu cuenta y creará accesos en el escritorio y en Inicio.\r\nConservará tus datos y ajustes anteriores.\r\nSi falta .NET Desktop Runtime 10 x64, se descargará de Microsoft. Windows puede solicitar permiso de administrador para ese componente."] = "Installs for your Windows account, with Desktop and Start menu shortcuts.\r\nYour existing data and settings will be preserved.\r\nIf .NET Desktop Runtime 10 x64 is missing, it will be downloaded from Microsoft. Windows may request administrator permission for that component.",
    ["Instalación completada. Tus datos y ajustes se han conservado.\r\nEncontrarás iDrive7-8 APPs en el escritorio y en el menú Inicio."] = "Installation complete. Your data and settings have been preserved.\r\nFind iDrive7-8 APPs on your Desktop and in the Start menu.",
    ["Abrir iDrive7-8 APPs"] = "Open iDrive7-8 APPs", ["¿Desinstalar iDrive7-8 APPs? Los datos, copias y ajustes se conservarán."] = "Uninstall iDrive7-8 APPs? Your data, backups and settings will be preserved.",
    ["El proceso de actualización no es válido."] = "The update parent process is invalid.",
    ["La aplicación sigue abierta. No se ha instalado la actualización."] = "The application is still open. The update has not been installed.",
    ["Ya hay una instalación o actualización en curso."] = "Another installation or update is already running.",
    ["Cierra la aplicación antes de instalar o actualizar."] = "Close the application before installing or updating.",
    ["Cierra iDrive7-8 APPs u SELLEVIA MGU antes de actualizar. No cierres una operación en curso."] = "Close iDrive7-8 APPs or SELLEVIA MGU before updating. Do not interrupt an ongoing operation.",
    ["Verificando los archivos de la aplicación…"] = "Verifying application files…",
    ["Instalación completada. Se han creado los accesos directos del escritorio y de Inicio."] = "Installation complete. Desktop and Start menu shortcuts have been created.",
    ["Este instalador no contiene la aplicación."] = "This installer does not contain the application.",
    ["La carpeta de destino no pertenece a una instalación reconocida. Se ha conservado su contenido."] = "The destination is not a recognized installation. Its contents have been preserved.",
    ["Ya está instalada una versión más reciente. No se realizará una degradación."] = "A newer version is already installed. It will not be downgraded.",
    ["El paquete contiene una ruta no válida o duplicada."] = "The package contains an invalid or duplicate path.",
    ["El contenido del instalador supera el tamaño permitido."] = "The installer contents exceed the allowed size.",
    ["Un archivo del paquete está incompleto."] = "A package file is incomplete.", ["El paquete de la aplicación está incompleto."] = "The application package is incomplete.",
    ["El manifiesto SHA-256 del paquete no es válido."] = "The package SHA-256 manifest is invalid.", ["El manifiesto contiene una ruta no válida."] = "The manifest contains an invalid path.",
    ["Un archivo de la aplicación no coincide con su SHA-256."] = "An application file does not match its SHA-256.",
    ["El paquete contiene archivos fuera del manifiesto."] = "The package contains files outside the manifest.",
    ["Windows no permite crear los accesos directos."] = "Windows cannot create the shortcuts.",
    ["No se ha podido crear un acceso directo obligatorio."] = "A required shortcut could not be created.",
    ["No se eliminará una ruta fuera de la instalación."] = "A path outside the installation will not be deleted.",
    ["La instalación contiene enlaces de sistema. Se ha conservado su contenido."] = "The installation contains filesystem links. Its contents have been preserved.",
    ["No se pudo iniciar el desinstalador."] = "The uninstaller could not be started.", ["Cierra la aplicación antes de desinstalar."] = "Close the application before uninstalling.",
    ["No se encuentra una instalación reconocida."] = "A recognized installation could not be found.",
    ["Falta la referencia verificada de Microsoft .NET."] = "The verified Microsoft .NET reference is missing.",
    ["La referencia de Microsoft .NET no es válida."] = "The Microsoft .NET reference is invalid.",
    ["Microsoft .NET Desktop Runtime 10 x64: disponible."] = "Microsoft .NET Desktop Runtime 10 x64 is available.",
    ["Se requiere Windows de 64 bits."] = "64-bit Windows is required.",
    ["El destino de descarga no pertenece a Microsoft HTTPS."] = "The download destination is not an approved Microsoft HTTPS endpoint.",
    ["La descarga de Microsoft .NET supera el límite esperado."] = "The Microsoft .NET download exceeds the expected size.",
    ["Demasiadas redirecciones al descargar Microsoft .NET."] = "Too many redirects while downloading Microsoft .NET.",
    ["Verificando SHA-512 y firma de Microsoft…"] = "Verifying SHA-512 and the Microsoft signature…",
    ["El SHA-512 del runtime de Microsoft no coincide. No se ejecutó el archivo."] = "The Microsoft runtime SHA-512 does not match. The file was not executed.",
    ["Instalando Microsoft .NET Desktop Runtime. Windows puede solicitar permiso de administrador…"] = "Installing Microsoft .NET Desktop Runtime. Windows may request administrator permission…",
    ["No se pudo iniciar el instalador de Microsoft .NET."] = "The Microsoft .NET installer could not be started.",
    ["No se ha confirmado Microsoft .NET Desktop Runtime 10 x64. La aplicación no se ha instalado."] = "Microsoft .NET Desktop Runtime 10 x64 could not be confirmed. The application has not been installed.",
    ["Se canceló el permiso para instalar Microsoft .NET. La aplicación no se ha instalado."] = "Permission to install Microsoft .NET was cancelled. The application has not been installed.",
    ["El runtime no está firmado por Microsoft Corporation."] = "The runtime is not signed by Microsoft Corporation.",
    ["Windows no valida la firma de Microsoft del runtime. No se ejecutó el archivo."] = "Windows could not validate the Microsoft runtime signature. The file was not executed."
  };
  /// <summary>
  /// Precedence is culture, then file, then argument: on a Spanish UI with the file saying EN and
  /// --language ES, the result is ES. The file is read only when it is 32 bytes or smaller, and
  /// only ES or EN after trimming and upper-casing is accepted. IO and access errors are swallowed,
  /// so an unreadable file leaves the culture choice in place. A --language flag with no value or
  /// any other value throws ArgumentException. Only the first occurrence counts, and its value
  /// passes on un-normalized for SetLanguage to upper-case.
  /// </summary>
  internal static void Initialize(string[] args) { string language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.Equals("es", StringComparison.OrdinalIgnoreCase) ? "ES" : "EN"; var persisted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MguSsh", "language-v2.txt"); try { if (File.Exists(persisted) && new FileInfo(persisted).Length <= 32) { var persistedValue = File.ReadAllText(persisted).Trim().ToUpperInvariant(); if (persistedValue == "ES" || persistedValue == "EN") language = persistedValue; } } catch (IOException) { } catch (UnauthorizedAccessException) { } var index = Array.IndexOf(args, "--language"); if (index >= 0 && (index + 1 >= args.Length || args[index + 1].ToUpperInvariant() is not ("ES" or "EN"))) throw new ArgumentException("--language ES|EN"); if (index >= 0) language = args[index + 1]; SetLanguage(language); }
  /// <summary>
  /// Any value other than EN in any letter case falls back to ES, so "en" gives EN and "fr" gives
  /// ES.
  /// </summary>
  internal static void SetLanguage(string language) => Language = language.ToUpperInvariant() == "EN" ? "EN" : "ES";
  /// <summary>
  /// In ES mode the text comes back unchanged. Otherwise the exact dictionary entry wins, then two
  /// prefixes whose tails vary. The download message keeps its suffix, so "Descargando Microsoft
  /// .NET Desktop Runtime 10.0.1 x64…" becomes "Downloading Microsoft .NET Desktop Runtime 10.0.1
  /// x64…". The install failure keeps its code and closing parenthesis, so "(código 1603)." becomes
  /// "(exit code 1603).". Anything else is returned in Spanish.
  /// </summary>
  internal static string T(string value) => Language == "ES" ? value : English.TryGetValue(value, out string? translated) ? translated : value.StartsWith("Descargando Microsoft .NET Desktop Runtime ", StringComparison.Ordinal) ? "Downloading Microsoft .NET Desktop Runtime " + value["Descargando Microsoft .NET Desktop Runtime ".Length..] : value.StartsWith("Microsoft .NET no se instaló (código ", StringComparison.Ordinal) ? "Microsoft .NET was not installed (exit code " + value["Microsoft .NET no se instaló (código ".Length..] : value; }
