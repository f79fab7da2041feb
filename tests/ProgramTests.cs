/*
 * Exercises the RenvaZa entry point in-process through reflection, with no arguments, after
 * arranging inputs in a per-test temporary folder and under HKCU\Software\Classes. Each test then
 * checks the MSFSPATHS values the program writes: the config folder, the package folder and the
 * Community folder. The constructor backs up and clears MSFSPATHS and points XDG_CONFIG_HOME and
 * XDG_DATA_HOME at fresh folders. Dispose undoes these changes in the reverse direction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace RenvaZa.Tests
{
    // Each test gets fresh roaming and local folders, and leaves HKCU\Software as it found it.
    public class ProgramTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly RegistryKey software = Registry.CurrentUser.CreateSubKey("Software");
        readonly Dictionary<string, object> saved;
        readonly bool hadClasses;

        public ProgramTests()
        {
            RegistryKey old = software.OpenSubKey("MSFSPATHS");
            // Copies only the values, not any subkeys. When no key exists, saved stays null and
            // Dispose does not recreate the key.
            saved = old?.GetValueNames().ToDictionary(name => name, name => old.GetValue(name));
            // Passing false tolerates a missing key. Starting empty lets AssertNothingRecorded
            // detect any write.
            software.DeleteSubKeyTree("MSFSPATHS", false);
            // This is read before the next line creates Classes, so Dispose deletes the whole
            // Classes key only when this test created it, and otherwise just the RenvaZa.Tests
            // subtree.
            hadClasses = software.OpenSubKey("Classes") != null;
            software.CreateSubKey("Classes").Close();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(temp, "roaming")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(temp, "local")).FullName);
        }

        public void Dispose()
        {
            software.DeleteSubKeyTree("MSFSPATHS", false);
            software.DeleteSubKeyTree(hadClasses ? @"Classes\RenvaZa.Tests" : "Classes", false);
            if (saved != null)
            {
                RegistryKey key = software.CreateSubKey("MSFSPATHS");
                foreach (KeyValuePair<string, object> value in saved)
                    key.SetValue(value.Key, value.Value);
                key.Close();
            }
            // The recursive delete removes both fake profile folders and every config file written
            // in them.
            Directory.Delete(temp, true);
        }

        /// <summary>
        /// Calls Main with an empty args array in this process, so the program sees the environment
        /// variables and registry entries set up here.
        /// </summary>
        static void Run() => Assembly.Load("RenvaZa").EntryPoint.Invoke(null, new object[] { new string[0] });

        static string WriteConfig(string folder, string text)
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "UserCfg.opt"), text);
            return folder;
        }

        /// <summary>
        /// The returned folder is the value expected later as ConfigFolder.
        /// </summary>
        string Roaming(string text) => WriteConfig(Path.Combine(temp, "roaming", "Microsoft Flight Simulator"), text);

        string Store(string company, string description)
        {
            // Builds a fake Store application entry. The returned LocalCache path uses the
            // AppUserModelID text before '!' as the package folder name.
            RegistryKey key = software.CreateSubKey(@"Classes\RenvaZa.Tests\Application");
            key.SetValue("ApplicationCompany", company);
            key.SetValue("ApplicationDescription", description);
            key.SetValue("AppUserModelID", "Test.Sim_8wekyb3d8bbwe!App");
            key.Close();
            return Path.Combine(temp, "local", "Packages", "Test.Sim_8wekyb3d8bbwe", "LocalCache");
        }

        void AssertRecorded(string config, string packages)
        {
            RegistryKey key = software.OpenSubKey("MSFSPATHS");
            Assert.Equal(config, key.GetValue("ConfigFolder"));
            Assert.Equal(packages, key.GetValue("PackageFolder"));
            // The Community folder is expected to be PackageFolder with Community appended.
            Assert.Equal(Path.Combine(packages, "Community"), key.GetValue("CommunityFolder"));
        }

        void AssertNothingRecorded() => Assert.Null(software.OpenSubKey("MSFSPATHS"));

        [Theory]
        [InlineData("Version 1\nInstalledPackagesPath \"/x/y\"\n")]
        [InlineData("  InstalledPackagesPath \"/x/y\"\n")]
        public void RoamingInstallIsRecorded(string config)
        {
            string folder = Roaming(config);
            Run();
            AssertRecorded(folder, "/x/y");
        }

        [Fact]
        public void StoreInstallIsRecorded()
        {
            string folder = WriteConfig(Store("Microsoft Studios", "Microsoft Flight Simulator"), "InstalledPackagesPath \"/s/p\"\n");
            Run();
            AssertRecorded(folder, "/s/p");
        }

        [Fact]
        public void FirstNonEmptyPackagePathWins()
        {
            // The empty first value is skipped, and the earlier "/a" beats the later "/b".
            string folder = Roaming("InstalledPackagesPath \"\"\nInstalledPackagesPath \"/a\"\nInstalledPackagesPath \"/b\"\n");
            Run();
            AssertRecorded(folder, "/a");
        }

        [Fact]
        public void NothingFoundRecordsNothing()
        {
            Run();
            AssertNothingRecorded();
        }

        [Fact]
        public void ConfigWithoutPackagePathRecordsNothing()
        {
            // The only package path line has an empty value, so no path is usable.
            Roaming("InstalledPackagesPath \"\"\nVersion 1\n");
            Run();
            AssertNothingRecorded();
        }

        /// <summary>
        /// The cases are: wrong company, wrong description, and a matching entry whose LocalCache
        /// has no UserCfg.opt.
        /// </summary>
        [Theory]
        [InlineData("Other Studios", "Microsoft Flight Simulator", true)]
        [InlineData("Microsoft Studios", "Other Game", true)]
        [InlineData("Microsoft Studios", "Microsoft Flight Simulator", false)]
        public void StoreEntryWithoutMatchOrConfigRecordsNothing(string company, string description, bool withConfig)
        {
            string folder = Store(company, description);
            if (withConfig)
                WriteConfig(folder, "InstalledPackagesPath \"/s/p\"\n");
            Run();
            AssertNothingRecorded();
        }
    }
}
