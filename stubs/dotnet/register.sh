#!/usr/bin/env bash
# Stand-in for Microsoft .NET Desktop Runtime 10 x64: registers the folder beside this script, which
# holds the two files RuntimeBootstrap.IsInstalled looks for, as the x64 InstallLocation in Mono's
# machine registry. MONO_REGISTRY_PATH must be set, so /etc/mono/registry is never written.
set -eu
key="${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to a temporary folder}/LocalMachine/software/dotnet/setup/installedversions/x64"
mkdir -p "$key"
printf '<values><value name="InstallLocation" type="string">%s</value></values>\n' "$(cd "$(dirname "$0")" && pwd)" >"$key/values.xml"
