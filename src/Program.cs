/*
 * Locates a Microsoft Flight Simulator user configuration folder, reads the packages path from its
 * UserCfg.opt file, and records three derived folders under HKCU\Software\MSFSPATHS. Main first
 * checks the roaming application data folder, then falls back to scanning the 32-bit view of the
 * user's registered classes for a matching Application entry. The config folder found feeds the
 * file parse, whose first non-empty InstalledPackagesPath value produces the package and Community
 * paths written to the 64-bit registry view. If no folder is found, nothing is read or written.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace RenvaZa
{
    class Program
    {
        static void Main(string[] args)
        {
            string configfolder = null;
            // Look for the user config in the roaming application data folder
            string tmp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The folder only counts when UserCfg.opt exists in it; otherwise configfolder stays
            // null and the registry search below runs.
            if (System.IO.Directory.Exists(tmp))
            {
                tmp = Path.Combine(tmp, "Microsoft Flight Simulator");
                if (System.IO.Directory.Exists(tmp))
                {
                    if (System.IO.File.Exists(Path.Combine(tmp, "UserCfg.opt")))
                    {
                        // user config folder identified
                        configfolder = tmp;
                    }
                }
            }

            if (configfolder == null)
            {
                // Look up the UWP package name
                RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
                root = root.OpenSubKey(@"Software\Classes");
                // Every subkey is scanned with no early exit, so if several entries match, the
                // last one visited sets configfolder.
                foreach (String subkeyname in root.GetSubKeyNames())
                {
                    // OpenSubKey on the class key can return null, and the next call would
                    // then throw; only the null result of the inner Application lookup is checked.
                    RegistryKey classkey = root.OpenSubKey(subkeyname);
                    RegistryKey key = classkey.OpenSubKey("Application");
                    if (key != null)
                    {
                        Object company;
                        if ((company = key.GetValue("ApplicationCompany", null)) != null)
                        {
                            if (company.ToString().Equals("Microsoft Studios"))
                            {
                                Object appDescr;
                                if ((appDescr = key.GetValue("ApplicationDescription", null)) != null)
                                {
                                    if (appDescr.ToString().Equals("Microsoft Flight Simulator"))
                                    {
                                        Object appModelID;
                                        if ((appModelID = key.GetValue("AppUserModelID", null)) != null)
                                        {
                                            // Keeps all but the last four characters of the ID; a
                                            // 20-character ID yields its first 16 characters as
                                            // the package folder name.
                                            string pkgname = appModelID.ToString().Substring(0, appModelID.ToString().Length - 4);
                                            // Found package name: Get local app data path
                                            configfolder = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"), pkgname), "LocalCache");
                                        }
                                    }
                                }
                            }
                        }
                        key.Close();
                    }
                    classkey.Close();
                }
            }

            if (configfolder != null)
            {
                // MSFS installation found: Get community path
                string cfgfile = Path.Combine(configfolder, "UserCfg.opt");
                // Any exception from opening or reading the file, or from the registry writes
                // below, is swallowed, so the program ends silently.
                try
                {
                    using (StreamReader reader = new StreamReader(cfgfile))
                    {
                        while (true)
                        {
                            String line = reader.ReadLine();
                            if (line == null)
                                break;
                            // Matching needs the exact key followed by a space after trimming; for
                            // a line InstalledPackagesPath "D:\MSFS" the value becomes D:\MSFS and
                            // the Community path D:\MSFS\Community.
                            if (line.Trim().StartsWith("InstalledPackagesPath "))
                            {
                                // The value follows the key on the trimmed line; quotes are
                                // removed anywhere in the value.
                                String installedpackagespath = line.Trim().Substring("InstalledPackagesPath ".Length).Replace("\"", "");
                                // A value that is empty after quote removal, such as two bare
                                // quotes, is skipped and the scan continues with later lines.
                                if (installedpackagespath.Length > 0)
                                {
                                    // found package path
                                    string packagepath = installedpackagespath.Trim();
                                    string communitypath = Path.Combine(packagepath, "Community");

                                    // Building info registry entry
                                    RegistryKey rk = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"Software", true);
                                    RegistryKey rk2 = rk.OpenSubKey("MSFSPATHS", true);
                                    // Writable access is requested here and on creation, so the
                                    // three SetValue calls can run on either an existing or a new
                                    // key.
                                    if (rk2 == null)
                                    {
                                        // new entry
                                        rk2 = rk.CreateSubKey("MSFSPATHS", true);
                                    }
                                    if (rk2 != null)
                                    {
                                        rk2.SetValue("ConfigFolder", configfolder);
                                        rk2.SetValue("PackageFolder", packagepath);
                                        rk2.SetValue("CommunityFolder", communitypath);
                                        rk2.Close();
                                    }
                                    // Stops at the first usable value, so later
                                    // InstalledPackagesPath lines are ignored.
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception) { };
            }
        }
    }
}
