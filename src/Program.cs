/*
 * Replaces the launcher executable with the copy downloaded into the majs folder, then points
 * shortcuts and uninstall registry entries at it and starts it. Without -restart, Main ends
 * running launcher processes, copies the update over the old file, removes the leftovers, calls
 * UpdateShortcuts (which also calls UpdateUninstallIcon) and launches the result. With -restart,
 * it only kills and relaunches through RestartUpLauncher. Every path is relative, so the current
 * working directory must be the launcher's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace UplauncherReplacer
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The flag is matched case-insensitively at any position among the arguments; without
            // it, the full replacement runs.
            bool restartMode = args.Any(arg => arg.Equals("-restart", StringComparison.OrdinalIgnoreCase));
            string pathUpdate = @".\majs\UpLauncher.exe";
            string pathLauncher = @".\UpLauncher.exe";
            string pathMajs = @".\majs";
            string checksum = @".\checksum.zennevio";

            if (!restartMode)
            {
                try
                {
                    string[] procNames = new string[] { "UpLauncher", "uplauncherv2" };
                    foreach (string pName in procNames)
                    {
                        Process[] processes = Process.GetProcessesByName(pName);
                        foreach (Process proc in processes)
                        {
                            // Each process gets up to 800 ms to exit by itself; the wait returns
                            // early if it exits, and the process is killed only if it is still
                            // running afterwards.
                            proc.WaitForExit(800);
                            if (!proc.HasExited)
                            {
                                proc.Kill();
                            }
                        }
                    }
                }
                catch { }

                // The pause gives killed processes time to release their file handles before the
                // executable is overwritten.
                System.Threading.Thread.Sleep(500);

                try
                {
                    File.Copy(pathUpdate, pathLauncher, true);
                    File.Delete(pathUpdate);
                    // The delete is non-recursive, so the folder must already be empty; otherwise
                    // it throws into the error path below.
                    if (Directory.Exists(pathMajs)) Directory.Delete(pathMajs);
                    if (File.Exists(checksum)) File.Delete(checksum);
                }
                catch (Exception ex)
                {
                    // error.txt lands in the working directory. Waiting for a key keeps the
                    // message visible, and the return skips the shortcut update and the launch.
                    File.WriteAllText("error.txt", ex.ToString());
                    Console.WriteLine("Impossible de remplacer UpLauncher.exe !");
                    Console.Read();
                    return;
                }

                // Shortcuts need an absolute target, so the relative launcher path is resolved
                // against the working directory first.
                UpdateShortcuts(Path.GetFullPath(pathLauncher));

                Process.Start(pathLauncher);
            }

            if (restartMode)
            {
                RestartUpLauncher(pathLauncher);
            }
        }

        /// <summary>
        /// Uses the WScript.Shell COM object through late binding. The outer catch means any
        /// unexpected failure silently skips the remaining folders, the registry update and the
        /// icon refresh.
        /// </summary>
        static void UpdateShortcuts(string exePath)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // If the COM class is not registered, nothing is done, including the registry
                // update.
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);

                // Per-user and all-users desktops, plus a named Start Menu subfolder for each
                // scope; folders that do not exist are skipped.
                string[] searchDirs = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Zennevio WoW"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Zennevio WoW")
                };

                string[] knownNames = new string[]
                {
                    "Zennevio WoW.lnk",
                    "ZennevioWoW.lnk",
                    "Zennevio.lnk",
                    "UpLauncher.lnk"
                };

                string workDir = Path.GetDirectoryName(exePath);

                foreach (string dir in searchDirs)
                {
                    if (!Directory.Exists(dir)) continue;

                    // At most one shortcut per folder is rewritten.
                    string shortcutPath = null;

                    // Parcourir tous les raccourcis du dossier
                    foreach (string file in Directory.GetFiles(dir, "*.lnk"))
                    {
                        try
                        {
                            dynamic shortcut = shell.CreateShortcut(file);
                            string target = (string)shortcut.TargetPath ?? "";
                            // The first .lnk whose target contains any of the listed substrings,
                            // ignoring case, is chosen. Shortcuts that cannot be read are skipped.
                            if (target.IndexOf("UpLauncher", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                target.IndexOf("ZennevioWoW", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                target.IndexOf("Zennevio", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                shortcutPath = file;
                                break;
                            }
                        }
                        catch { }
                    }

                    // Si aucun raccourci trouvé, chercher les noms connus
                    if (shortcutPath == null)
                    {
                        // The fallback looks for the known file names in array order, and the
                        // first one that exists wins.
                        foreach (string knownName in knownNames)
                        {
                            string candidatePath = Path.Combine(dir, knownName);
                            if (File.Exists(candidatePath))
                            {
                                shortcutPath = candidatePath;
                                break;
                            }
                        }
                    }

                    // Si toujours rien trouvé, créer un nouveau raccourci
                    string fileToUpdate = shortcutPath ?? Path.Combine(dir, "Zennevio WoW.lnk");

                    try
                    {
                        // For a path with no existing file, CreateShortcut returns a new shortcut
                        // object and Save creates it. A desktop with no match therefore gains a
                        // new shortcut under the default name.
                        dynamic newShortcut = shell.CreateShortcut(fileToUpdate);
                        newShortcut.TargetPath = exePath;
                        newShortcut.WorkingDirectory = workDir;
                        newShortcut.Description = "Launcher Zennevio WoW";
                        // The suffix ",0" selects the first icon resource embedded in the
                        // executable.
                        newShortcut.IconLocation = exePath + ",0";
                        // A folder that denies the save is skipped; the other steps still run.
                        newShortcut.Save();
                    }
                    catch { }
                }

                // Mise à jour de l'icône dans le registre (ajout/suppression de programmes)
                UpdateUninstallIcon(exePath);

                // Rafraîchir les icônes Windows
                Process.Start(new ProcessStartInfo("ie4uinit.exe") { Arguments = "-show", CreateNoWindow = true, UseShellExecute = false });
            }
            catch { }
        }

        /// <summary>
        /// Checks 2 hives × 2 uninstall roots = 4 keys. Every subkey whose name contains the
        /// substring, ignoring case, gets DisplayIcon set to the executable path. Enumeration opens
        /// the root read-only and reopens each match for writing; writes under LocalMachine usually
        /// need elevation and are otherwise swallowed.
        /// </summary>
        static void UpdateUninstallIcon(string exePath)
        {
            string[] regRoots = new string[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            RegistryKey[] hives = new RegistryKey[] { Registry.CurrentUser, Registry.LocalMachine };

            foreach (RegistryKey hive in hives)
            {
                foreach (string root in regRoots)
                {
                    try
                    {
                        using (RegistryKey uninstallKey = hive.OpenSubKey(root, false))
                        {
                            if (uninstallKey == null) continue;

                            foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                            {
                                if (subKeyName.IndexOf("zennevio", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    try
                                    {
                                        using (RegistryKey subKey = hive.OpenSubKey(root + @"\" + subKeyName, true))
                                        {
                                            if (subKey == null) continue;
                                            subKey.SetValue("DisplayIcon", exePath);
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        static void RestartUpLauncher(string targetPath)
        {
            // Unlike Main, there is no grace period: processes are killed at once and waited for
            // without a timeout, so a process that never ends blocks the relaunch.
            foreach (Process proc in Process.GetProcessesByName("UpLauncher"))
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                    proc.WaitForExit();
                }
            }

            foreach (Process proc in Process.GetProcessesByName("uplauncherv2"))
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                    proc.WaitForExit();
                }
            }

            // The relative path is resolved against the working directory, and the file is started
            // without being replaced.
            Process.Start(targetPath);
        }
    }
}
