/*
 * Tests how Visio is located through the registry, how the per-user id is stored, and how errors
 * are logged. The registry test writes a whole chain of keys. CurVer on the version-independent
 * ProgID names the versioned ProgID, whose CLSID key leads to LocalServer32 and its exe path. A
 * per-user StencilPath is written too. Each link is then read back through RegistryHelpers, and
 * the keys are deleted in finally. The other tests touch real user settings and the real log file,
 * which is why settings are reset afterwards.
 */
using System;
using System.IO;
using MellaLor.Logging;
using MellaLor.Util;
using Microsoft.Win32;
using Xunit;

namespace MellaLor.Tests
{
    public class HostSettingsTests
    {
        [Fact]
        public void VisioSettingsAreReadFromTheRegistry()
        {
            string exe = Path.Combine(Path.GetTempPath(), "VISIO.EXE");
            // The empty value name writes the key's default value, which is what each step of the
            // chain reads.
            using (var key = Registry.ClassesRoot.CreateSubKey(@"Visio.Drawing\CurVer")) key.SetValue("", "Visio.Drawing.15");
            using (var key = Registry.ClassesRoot.CreateSubKey(@"Visio.Drawing.15\CLSID")) key.SetValue("", "{00021A20-0000-0000-C000-000000000046}");
            using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\{00021A20-0000-0000-C000-000000000046}\LocalServer32")) key.SetValue("", exe);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Visio\Application")) key.SetValue("StencilPath", "/stencils");
            try
            {
                string version = RegistryHelpers.GetVisioDrawingCurrentVersion();
                string classId = RegistryHelpers.GetVisioClassID(version);

                Assert.Equal("Visio.Drawing.15", version);
                Assert.Equal("{00021A20-0000-0000-C000-000000000046}", classId);
                Assert.Equal(exe, RegistryHelpers.GetVisioExe(classId));
                Assert.Equal("x64", RegistryHelpers.GetVisioPlatform(classId));
                Assert.Equal("/stencils", RegistryHelpers.GetVisioAppSetting("x64", @"Software\Microsoft\Office\16.0\Visio", "StencilPath"));
                // A value missing from an existing key comes back as an empty string, not null.
                Assert.Equal("", RegistryHelpers.GetVisioAppSetting("x64", @"Software\Microsoft\Office\16.0\Visio", "TemplatePath"));
            }
            finally
            {
                // Passing false means a key already gone causes no exception during cleanup.
                Registry.ClassesRoot.DeleteSubKeyTree("Visio.Drawing", false);
                Registry.ClassesRoot.DeleteSubKeyTree("Visio.Drawing.15", false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\{00021A20-0000-0000-C000-000000000046}", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0\Visio", false);
            }
            // With the chain removed, the version lookup gives an empty string instead of
            // throwing.
            Assert.Equal("", RegistryHelpers.GetVisioDrawingCurrentVersion());
        }

        [Fact]
        public void UserIdIsKeptPerUserAndAnOldSingleIdIsCarriedOver()
        {
            // These keys preset a single email and id in the settings before GetUserEmailID runs.
            Properties.Settings.Default.UserEmail = "old@host";
            Properties.Settings.Default.UserEmailID = "old-id";
            try
            {
                var user = Common.GetUserEmailID();

                // The email is built from the Windows user and machine names, not from the preset
                // UserEmail.
                Assert.Equal(Environment.UserName + "@" + Environment.MachineName, user.Email);
                // A second call returns the same UserId, so the id is stored rather than created
                // on each call.
                Assert.Equal(user.UserId, Common.GetUserEmailID().UserId);
                // The preset id ends up inside the JSON now kept in UserEmailID.
                Assert.Contains("\"UserId\":\"old-id\"", Properties.Settings.Default.UserEmailID);
            }
            finally
            {
                Properties.Settings.Default.Reset();
            }
        }

        [Fact]
        public void ErrorsAreWrittenToTheErrorLog()
        {
            string marker = Guid.NewGuid().ToString();
            // A fresh GUID lets the assert find this entry even if the log already holds earlier
            // errors.
            Flogger.WriteError(Flogger.GetFlogDetail(marker, new InvalidOperationException("boom")));

            string log = Path.Combine(Flogger.GetApplicationDataFolder(), "error.txt");
            // The share flags let the file be opened even while the logger still holds it for
            // writing or deletion.
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                string text = reader.ReadToEnd();
                Assert.Contains(marker, text);
                Assert.Contains("boom", text);
            }
        }
    }
}
