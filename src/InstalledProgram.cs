/*
 * Holds one installed program's fields: the names and uninstall commands, its size, install date
 * and whether it belongs to the current user.
 */
using System;

internal class InstalledProgram {
    public string Name, Publisher, Version, UninstallString, QuietUninstallString, Source,
                  KeyName, InstallLocation;
    public long SizeKb;
    public DateTime? Installed;
    public bool User;
}
