using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MellaLor.Util {
    /**
     * RegistryHelpers. 
     * Contains helper methods that access the registry to find 
     * various application.settings or Visio plugins. 
     * 
     * **/
    public class RegistryHelpers {
        // Visio Viewer keys, classes and sub-classes 
        internal const string HKCR_VVWR = @"VisioViewer.Viewer\CLSID";
        /// <summary>
        /// Its default value names the current versioned ProgID, which
        /// GetVisioDrawingCurrentVersion reads and GetVisioClassID fills into HKCR_CLASSID.
        /// </summary>
        internal const string HKCR_CURVER = @"Visio.Drawing\CurVer";
        internal const string HKCR_CLASSID = @"{0}\CLSID";
        /// <summary>
        /// Filled with a CLSID; the default value of LocalServer32 is the server's command line,
        /// which GetVisioExe returns as it stands.
        /// </summary>
        internal const string HKCR_LCLSVR = @"CLSID\{0}\LocalServer32";
        /// <summary>
        /// Filled with an Office version string as used in the registry key path; the resulting key
        /// is opened under HKEY_LOCAL_MACHINE.
        /// </summary>
        internal const string HKLM_VISIO = @"Software\Microsoft\Office\{0}\Visio";
        /// <summary>
        /// Filled with the add-in's own key path; the settings live in its Application subkey under
        /// HKEY_CURRENT_USER.
        /// </summary>
        internal const string HKCU_APP = @"{0}\Application";

        // Office Keys for Click-to-Run Configurations
        internal const string HKLM_C2RCONFIG = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";


        /**
        * SetVisioAppSetting. 
        * Set the application setting values in the Registry for the VisioAPIWrapper Add-In.
        * 
        * **/
        public static void SetVisioAppSetting(string platform, string appPathsKey, string setting, string value) {
            // Held outside the try so the finally block can dispose it on every path, including
            // when SetValue throws.
            RegistryKey rk = null;

            try {
                // Formulate the key string
                string key = string.Format(HKCU_APP, appPathsKey);

                // Open the key based on the platform
                if (platform.Equals("x64")) {
                    // Any platform string other than exactly "x64" (case-sensitive) falls to the
                    // 32-bit view; a null platform throws here.
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)) {
                        // The base key is disposed at the end of this block, but the subkey opened
                        // from it stays valid and is disposed in finally.
                        rk = r.OpenSubKey(key, true);
                    }
                } else {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)) {
                        rk = r.OpenSubKey(key, true);
                    }
                }
                // Check if the key exists
                if (rk != null) {
                    // If the value name already exists, simply update it. Else,
                    // create a new value with REG_SZ type 
                    if (rk.GetValueNames().Contains(setting)) {
                        // An existing value keeps its current registry kind; only a new value is
                        // forced to REG_SZ.
                        rk.SetValue(setting, value);
                    } else {
                        rk.SetValue(setting, value, RegistryValueKind.String);
                    }
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }

        }


        /**
         * GetVisioAppSetting. 
         * Gets the value of the app settings in the Registry for the VisioAPIWrapper Add-In
        * 
        * **/
        public static string GetVisioAppSetting(string platform, string appPathsKey, string setting) {
            // Returned as an empty string when the key or value name is missing, so callers cannot
            // tell "missing" from "set to empty".
            string value = "";
            RegistryKey rk = null;

            try {
                // Formulate the key string
                string key = string.Format(HKCU_APP, appPathsKey);

                // Open the key based on the platform
                if (platform.Equals("x64")) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(key, false);
                    }
                } else {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)) {
                        rk = r.OpenSubKey(key, false);
                    }
                }
                // Check if the key exists
                if (rk != null) {
                    // Read the value only if the value name exists
                    if (rk.GetValueNames().Contains(setting)) {
                        // GetValueNames is checked first so GetValue cannot return null here; a
                        // non-string value comes back as its ToString form.
                        value = rk.GetValue(setting).ToString();
                    }
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }

            return value;
        }


        /***
         * GetVisioVersion()
         * Self explanatory
         * */
        public static string GetVisioVersion(string exePath) {
            string version = "";
            // Check if it actually exists
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath)) {
                // Get version from file
                FileVersionInfo fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                // Only major and minor, for example "16.0" for a file version of 16.0.1234.5678.
                version = fileInfo.FileMajorPart.ToString() + "." + fileInfo.FileMinorPart.ToString();
            }
            return version;
        }
        /// <summary>
        /// Returns the whole version string, or empty when the file is missing or carries no
        /// version resource.
        /// </summary>
        public static string GetVisioFullVersion(string exePath) {
            string version = "";
            // Check if it actually exists
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath)) {
                // Get version from file
                version = FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? string.Empty;
            }
            return version;
        }


        /*** GetVisioKeyName
         * 
         * Gets the visio Registry location given the version and platform
         * **/
        public static string GetVisioKeyName(string platform, string version) {
            string fullName = "";
            string key = "";
            RegistryKey rk = null;

            try {
                // Formulate the key string
                key = string.Format(HKLM_VISIO, version);

                // Open the key based on the platform
                if (platform.Equals("x64")) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(key, false);
                    }
                } else {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                        rk = r.OpenSubKey(key, false);
                    }
                }

                // Check if the key exists
                if (rk != null) {
                    // Returns the path relative to the hive, for example
                    // Software\Microsoft\Office\16.0\Visio, or empty when that key is absent.
                    fullName = rk.Name.Replace(@"HKEY_LOCAL_MACHINE\", "");
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }

            return fullName;
        }


        /** 
         * GetVisioExe
         * Self explanatory
         * */
        public static string GetVisioExe(string classID) {
            string exePath = "";
            RegistryKey rk = null;
            try {
                string key = string.Format(HKCR_LCLSVR, classID);
                // First check if this is a 64-bit operating system, in which case, also look for a 32-bit registration
                if (Environment.Is64BitOperatingSystem) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(key, false);
                    }
                    if (rk == null) {
                        using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32)) {
                            rk = r.OpenSubKey(key, false);
                        }
                    }
                } else {
                    // On a 32-bit OS only one view exists, so the default view is enough.
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default)) {
                        rk = r.OpenSubKey(key, false);
                    }
                }

                // Check if the key exists
                if (rk != null) {
                    // Throws if LocalServer32 has no default value, since GetValue returns null
                    // and ToString is then called on it.
                    exePath = rk.GetValue("").ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return exePath;
        }


        /*** GetVisioPlatform
         * 
         * Determine if the Visio.Drawing server program is 64 or 32 bits.
         * 
         * **/
        public static string GetVisioPlatform(string classID) {
            // A 64-bit registration for the CLSID means x64; its absence, or a 32-bit OS, means
            // x86. No 32-bit lookup is made.
            string platform = "x64";
            RegistryKey rk = null;
            try {
                string key = string.Format(HKCR_LCLSVR, classID);
                // On a 64-bit operating system, look for a 64-bit registration
                if (Environment.Is64BitOperatingSystem) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(key, false);
                    }
                    if (rk == null) {
                        platform = "x86";
                    }
                } else {
                    platform = "x86";
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return platform;
        }


        /**
         * GetVisioViewerClassID
         * Get the Visio Drawing.Viewer CLSID for the current user
         * */
        public static string GetVisioViewerClassID() {

            string clsid = "";
            RegistryKey rk = null;

            try {
                // Opened through the process's own registry view, unlike the methods above that
                // pick a view explicitly.
                rk = Registry.ClassesRoot.OpenSubKey(HKCR_VVWR);
                // Check if the key exists
                if (rk != null) {
                    clsid = rk.GetValue("").ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return clsid;
        }


        /**
        * GetVisioClassID
        * Get's the Visio CLSID corresponding the the visio version
        * **/
        public static string GetVisioClassID(string drawingCurrentVersion) {
            string clsid = "";
            RegistryKey rk = null;

            try {
                // A null or empty version yields "\CLSID" or "CLSID"; a key that does not exist
                // gives an empty result.
                rk = Registry.ClassesRoot.OpenSubKey(string.Format(HKCR_CLASSID, drawingCurrentVersion));

                // Check if the key exists
                if (rk != null) {
                    clsid = rk.GetValue("").ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return clsid;
        }


        /**
         * GetVisioDrawingCurrentVersion
         * For the current user, gets the current drawing version of visio
         * **/
        public static string GetVisioDrawingCurrentVersion() {
            string version = "";
            RegistryKey rk = null;

            try {
                rk = Registry.ClassesRoot.OpenSubKey(HKCR_CURVER);
                // Check if the key exists
                if (rk != null) {
                    version = rk.GetValue("").ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return version;
        }


        /**
        * GetOfficeIsC2R
        * Gets if Office is a Click-to-Run version
        * **/
        public static bool GetOfficeIsC2R() {
            RegistryKey rk = null;
            string platform = "";

            try {
                // Check if this is a 64-bit OS first
                if (Environment.Is64BitOperatingSystem) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(HKLM_C2RCONFIG, false);
                    }
                    if (rk == null) {
                        using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                            rk = r.OpenSubKey(HKLM_C2RCONFIG, false);
                        }
                    }
                } else {
                    // The default view on a 32-bit OS, matching the fallback used in GetVisioExe.
                    rk = Registry.LocalMachine.OpenSubKey(HKLM_C2RCONFIG, false);
                }
                if (rk != null) {
                    // Throws when the Configuration key exists without a Platform value; an empty
                    // Platform counts as not Click-to-Run.
                    platform = rk.GetValue("Platform").ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return platform.Length > 0;
        }


        /**
         * GetOfficeC2RSetting
         * Gets the specified Office C2R setting
        * **/
        public static string GetOfficeC2RSetting(string setting) {
            RegistryKey rk = null;
            string value = "";

            try {
                // Check if this is a 64-bit OS first
                if (Environment.Is64BitOperatingSystem) {
                    using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                        rk = r.OpenSubKey(HKLM_C2RCONFIG, false);
                    }
                    if (rk == null) {
                        using (RegistryKey r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                            rk = r.OpenSubKey(HKLM_C2RCONFIG, false);
                        }
                    }
                } else {
                    rk = Registry.LocalMachine.OpenSubKey(HKLM_C2RCONFIG, false);
                }
                if (rk != null) {
                    // Throws when the named setting is absent from an existing Configuration key,
                    // since GetValue returns null.
                    value = rk.GetValue(setting).ToString();
                }
            } finally {
                // dispose key instance if needed
                if (rk != null) {
                    rk.Dispose();
                }
            }
            return value;
        }
    }


}
