#!/bin/sh
# Stand-in for the Windows state the installer checks: the .NET Framework setup keys under
# HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP (v4\Full Install/Version, v3.5 Install/SP),
# written into Mono's registry (under $MONO_REGISTRY_PATH when set).
# Usage: setup-registry.sh [v4-version]   (default 4.8.04084; give e.g. 4.0.30319 for a .NET below 4.5)
VERSION="${1:-4.8.04084}"
exec csharp -e "
var ndp = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\Microsoft\NET Framework Setup\NDP\");
var full = ndp.CreateSubKey(@\"v4\Full\");
full.SetValue(\"Install\", 1, Microsoft.Win32.RegistryValueKind.DWord);
full.SetValue(\"Version\", \"$VERSION\");
full.Close();
var v35 = ndp.CreateSubKey(\"v3.5\");
v35.SetValue(\"Install\", 1, Microsoft.Win32.RegistryValueKind.DWord);
v35.SetValue(\"SP\", 1, Microsoft.Win32.RegistryValueKind.DWord);
v35.Close();
ndp.Close();
"
