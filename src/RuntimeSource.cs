/*
 * Describes a runtime download: version, URL, SHA-512 digest and source.
 */
namespace IDriveApps.Setup;

internal sealed record RuntimeSource(string Version,string Url,string Sha512,string Source);
