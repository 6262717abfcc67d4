/*
 * Static helpers for a desktop add-in. They repair the per-user settings file, find data, log and
 * resource folders under the company and product names read from assembly attributes, keep a
 * per-machine user identity in settings, and write a local log. WriteToLog appends each message to
 * the log file and also posts it through HttpLog. A post that fails on name resolution is saved as
 * a JSON file, and DeCacheLogMessages resends those files after the next post that gets an OK
 * response. GetApplicationDataFolder is the shared root for the log and the message cache and is
 * cached in a static field, while the HttpClient and the connectivity flag are static state shared
 * by all callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using System.Net.Http;
using System.Text.Json;
using MellaLor.Properties;
using MellaLor.Logging;
using System.Configuration;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace MellaLor.Util
{
    /// <summary>
    /// Its methods and properties are all static, so callers never need an instance.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Last known connectivity result. It stays false until a probe succeeds or the setter
        /// changes it, and it works with internetConnectionLastChecked to throttle retries.
        /// </summary>
        private static bool internetConnectionAvailable;

        #region Configuration
        /// <summary>
        /// Adds the section declarations to the per-user roaming settings file when that file
        /// exists but does not declare userSettings. Without the declarations, the settings stored
        /// in that file are not mapped.
        /// </summary>
        public static void CorrectRoamingSettingsFileIfNeeded()
        {
            try
            {
                // If User.config (Roaming) does not have file mapping defined, correct that by copying
                // the mapping from the Default application config file.
                System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                // With no user file yet, nothing has been saved per user, so there is nothing to
                // repair.
                if (configuration == null)
                    return;
                if (!configuration.HasFile)
                    return;

                ConfigurationSectionGroup userSettingsSectionGroup = null;
                // The name match is exact and case-sensitive, so only a group named userSettings
                // counts.
                foreach (ConfigurationSectionGroup csg in configuration.SectionGroups)
                {
                    if (csg.Name.Equals("userSettings"))
                    {
                        userSettingsSectionGroup = csg;
                        break;
                    }
                }
                // A declared group means the mapping is already present; the file is left
                // untouched.
                if (userSettingsSectionGroup != null && userSettingsSectionGroup.IsDeclared)
                    return;

                // The repair edits the raw XML. If either element is missing, Element returns null
                // and the AddBeforeSelf call below throws, which the catch logs.
                XDocument docUserRoaming = XDocument.Load(configuration.FilePath);
                XElement eUserSettings = docUserRoaming.Element("configuration").Element("userSettings");

                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                if (File.Exists(assemblyPath))
                {
                    // The default configuration is the one that sits beside the executing
                    // assembly, opened by its file path.
                    Configuration configurationDefault = ConfigurationManager.OpenExeConfiguration(assemblyPath);
                    if (File.Exists(configurationDefault.FilePath))
                    {
                        XDocument docDefault = XDocument.Load(configurationDefault.FilePath);
                        XElement eConfigSections = docDefault.Element("configuration").Element("configSections");

                        // The whole configSections element is copied in front of userSettings so
                        // the declarations come before the section they declare. The file is then
                        // saved over the same user path.
                        eUserSettings.AddBeforeSelf(eConfigSections);
                        docUserRoaming.Save(configuration.FilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a broken settings file does not stop
                // the caller.
                Flogger.WriteError(Flogger.GetFlogDetail("Common.CorrectRoamingSettingsFileIfNeeded", ex));
            }
        }
        #endregion

        /// <summary>
        /// Returns the name of the assembly's first module, which is a file name with extension
        /// rather than a display name.
        /// </summary>
        public static string GetAddinName()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Module[] modules = assembly.GetModules();
            Module module = modules[0];
            return module.Name;
        }
        /// <summary>
        /// Indexing [0] throws if the assembly has no company attribute. This value and the product
        /// name below become folder names in the data and resource paths.
        /// </summary>
        public static string GetApplicationCompany()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
            return companyAttribute.Company;
        }
        public static string GetApplicationProduct()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
            return productAttribute.Product;
        }

        /// <summary>
        /// Cached result of GetApplicationDataFolder. An empty string means no folder has been
        /// found yet.
        /// </summary>
        private static string _applicationDataFolder = "";
        public static string GetApplicationDataFolder()
        {
            try
            {
                // The cached path is reused only while the directory still exists. If it has been
                // deleted, the search runs again and may recreate it.
                if (!string.IsNullOrEmpty(_applicationDataFolder) && Directory.Exists(_applicationDataFolder))
                    return _applicationDataFolder;//Already Set

                Assembly assembly = Assembly.GetExecutingAssembly();
                Module module = assembly.GetModules()[0];
                string appPath = module.FullyQualifiedName;
                AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)
                   assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
                AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];

                // If the module file cannot be found, both checks fall through and the method
                // returns an empty string.
                if (File.Exists(appPath))
                {
                    FileInfo fi = new FileInfo(appPath);
                    if (fi.DirectoryName != null)
                    {
                        bool testCreate = false;
                        // Base folders are tried in priority order: the user's documents, local
                        // app data, roaming app data, public documents, then common program data.
                        string[] baseDirs = new[]{Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)};
                        // The first pass, with testCreate false, only accepts a Company\Product
                        // folder that already exists. The second pass creates one in the first
                        // base where that works. For example, if only the roaming app data copy
                        // exists, the first pass returns it without creating anything under
                        // documents.
                        while (true)//Second pass creates the folders, and falls back to the temp path
                        {
                            foreach (string baseDir in baseDirs)
                            {
                                try
                                {
                                    string companyPath = Path.Combine(baseDir, companyAttribute.Company);
                                    string productPath = Path.Combine(companyPath, productAttribute.Product);
                                    if (Directory.Exists(baseDir))
                                    {
                                        if (testCreate) //We seek the first writable folder in priority order
                                        {
                                            if (!Directory.Exists(companyPath)) Directory.CreateDirectory(companyPath);
                                            if (!Directory.Exists(productPath)) Directory.CreateDirectory(productPath);
                                        }
                                        if (Directory.Exists(productPath))
                                        {
                                            _applicationDataFolder = productPath;
                                            return productPath;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An error for one base folder only skips to the next base.
                                    Console.WriteLine("GetApplicationDataFolder returned empty string : " + e.Message); //Don't care if this spot if blocked, we have 5 to try
                                }
                            }
                            // The temp path is returned but not cached, so the next call searches
                            // again.
                            if (testCreate) return Path.GetTempPath();
                            testCreate = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected failure shows a message box and the method then returns an empty
                // string.
                MessageBox.Show(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// A network-deployed (ClickOnce) install reports its deployment version; otherwise the
        /// assembly version is used.
        /// </summary>
        public static string GetVersionNumber()
        {
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            else
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// One identity and its generated ID. A list of these is stored as JSON in the UserEmailID
        /// setting.
        /// </summary>
        public class UserEmail
        {
            public string Email { get; set; }
            public string UserId { get; set; }
        }
        /// <summary>
        /// get a genereted email and userid
        /// </summary>
        /// <returns></returns>
        public static UserEmail GetUserEmailID()
        {
            // The identity is always built as UserName@MachineName from the environment.
            string email = "";
            if (string.IsNullOrEmpty(email))
            {
                email = Environment.UserName + "@" + Environment.MachineName;
            }
            string emails = Properties.Settings.Default.UserEmailID;
            List<UserEmail> savedEmails = new List<UserEmail>();
            // A value that begins with "[" is treated as the JSON list; anything else is read as
            // the older single-value format.
            if (!string.IsNullOrEmpty(emails) && emails.StartsWith("["))
            {
                savedEmails = JsonSerializer.Deserialize<List<UserEmail>>(emails);
            }
            else //This is the default in place when a single email used to be used.
            {
                // Migration path for settings written when only one email and ID were stored:
                // UserEmailID then holds that one ID rather than a JSON list.
                string oldEmail = Properties.Settings.Default.UserEmail;
                string oldId = Properties.Settings.Default.UserEmailID;
                if (!string.IsNullOrEmpty(oldEmail) && !string.IsNullOrEmpty(oldId))
                {
                    savedEmails.Add(new UserEmail() { Email = oldEmail, UserId = oldId });
                }
            }

            // The lookup lowercases both sides, so identities that differ only in case map to the
            // same saved ID.
            UserEmail savedEmail = savedEmails.FirstOrDefault(x => x.Email.ToLower() == email.ToLower());
            // An unknown identity gets a new GUID and is appended. For example, if the list holds
            // only A@PC1 and the current identity is B@PC1, the list is saved with two entries and
            // B gets a fresh ID. The list is rewritten only in this case.
            if (savedEmail == null)
            {
                savedEmail = new UserEmail() { Email = email, UserId = Guid.NewGuid().ToString() };
                savedEmails.Add(savedEmail);
                Properties.Settings.Default.UserEmailID = JsonSerializer.Serialize<List<UserEmail>>(savedEmails);
            }
            // UserEmail is overwritten and the settings are saved on every call, even when nothing
            // changed.
            Properties.Settings.Default.UserEmail = email;
            Properties.Settings.Default.Save();
            return savedEmail;
        }
        /// <summary>
        /// Get the path to the log
        /// </summary>
        /// <returns></returns>
        public static string GetLogFilePath()
        {
            // Resolves to <data folder>\Debug\MellaLor.log and creates the Debug folder as a side
            // effect. If the data folder is an empty string, Debug resolves relative to the
            // current directory.
            string path = Path.Combine(GetApplicationDataFolder(), "Debug");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return Path.Combine(path, "MellaLor.log");
        }

        /// <summary>
        /// An empty subfolder matches no configured setting, so the configured-folder checks are
        /// skipped. The search then tries two levels up, appDir\Resources and the data folders, in
        /// that order.
        /// </summary>
        public static string GetResourcesFolder()
        {
            return GetAppResourceFolder("");
        }
        /// <summary>
        /// Only to be used for App Developers , searches 2 levels up to DesignCenter ( eg  DesignCenter\Resources\Diagram...
        /// </summary>
        /// <returns></returns>
        public static string GetAppDevTemplateFolder()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Uri codeBaseUrl = new Uri(assembly.CodeBase);
            string appDir = new FileInfo(codeBaseUrl.LocalPath).Directory.FullName;
            string resourcesDir = @"..\\..\\Resources";

            if (Directory.Exists(Path.GetFullPath(Path.Combine(appDir, resourcesDir))))
                return Path.GetFullPath(Path.Combine(appDir, resourcesDir));

            return "";
        }
        /// <summary>
        /// Returns the FQ path to thr App Resource Folder ,looks in the configured folder, appDir\..\..\Resources, appDir\Resources,
        /// then the ApplicationData, LocalApplicationData and CommonApplicationData folders.
        /// Products|Visio for subFolder allows the user of a different path for these.
        /// /// </summary>
        /// <param name="subFolder">'' for the main resource folder , or 'Products' for just the product images, or 'Visio' for just the Visio Drawings or ... </param>
        /// <returns></returns>
        private static string GetAppResourceFolder(string subFolder)
        {
            string configuredFolder = "";
            //Special case where a client can specify a folder rather than create a new child folder from resources.
            switch (subFolder)
            {
                case "Products":
                    configuredFolder = Properties.Settings.Default.ProductsFolder;
                    break;
                case "Visio":
                    configuredFolder = Properties.Settings.Default.VisioFolder;
                    break;
                case "Resource":
                case "Resources":
                    configuredFolder = Properties.Settings.Default.ResourcesFolder;
                    break;
            }
            // A configured value containing a colon is taken as a full drive path and returned
            // without checking that it exists.
            if (configuredFolder.Length > 0 && configuredFolder.Contains(":"))
            {
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder:" + Path.GetFullPath(configuredFolder), null));
                return Path.GetFullPath(configuredFolder);
            }
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder:" + configuredFolder, null));
            Assembly assembly = Assembly.GetExecutingAssembly();
            Uri codeBaseUrl = new Uri(assembly.CodeBase);
            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)
               assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
            AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
            string appDir = new FileInfo(codeBaseUrl.LocalPath).Directory.FullName;
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder appDir:" + appDir, null));
            string resDir = "";

            // This is the layout where the app runs from a build output folder two levels below a
            // Resources folder.
            if (Directory.Exists(Path.GetFullPath(Path.Combine(appDir, @"..\\..\\Resources"))))
            {
                resDir = Path.GetFullPath(Path.Combine(appDir, @"..\\..\\Resources"));
                if (subFolder.Length > 0)
                {
                    // A relative configured name replaces the subfolder name here. For example,
                    // ProductsFolder "Catalog" gives ..\..\Resources\Catalog instead of
                    // ..\..\Resources\Products.
                    resDir = Path.GetFullPath(Path.Combine(resDir, configuredFolder.Length > 0 ? configuredFolder : subFolder));
                }
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }
            // Every ".." becomes ".", so the configured path stays under the code base folder. For
            // example, "..\Shared" becomes ".\Shared", which is appDir\Shared.
            resDir = Path.GetFullPath(Path.Combine(appDir, configuredFolder.Replace("..", ".") ?? ""));
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking [3]:" + resDir, null));
            // This check and the two below it only run when a folder is configured; an empty value
            // would just resolve to the app folder itself.
            if (configuredFolder.Length > 0)
            {
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }
            // This is the same check based on the assembly's loaded location, which can differ
            // from its code base path.
            resDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), configuredFolder.Replace("..", ".") ?? ""));
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking [4]:" + resDir, null));
            if (configuredFolder.Length > 0)
            {
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }
            // Here the configured value is used as written, so ".." can reach outside the assembly
            // folder.
            resDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), configuredFolder ?? ""));
            Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking [5]:" + resDir, null));
            if (configuredFolder.Length > 0)
            {
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }
            // handle case where Common Data is in [appDir]\Resources
            resDir = Path.GetFullPath(Path.Combine(appDir, @"Resources"));
            if (subFolder.Length > 0)
            {
                resDir = Path.GetFullPath(Path.Combine(resDir, subFolder ?? ""));
            }
            if (Directory.Exists(resDir))
            {
                return resDir;
            }
            // handle case where Common Data is in [data folder]\Company\Product\Resources
            {
                // Each data root is tried in turn: roaming, local, then common. A root counts only
                // if both Company\Product\Resources and the requested subfolder exist.
                resDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), companyAttribute.Company, productAttribute.Product, @"Resources");
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking resDir in ApplicationData:" + resDir, null));
                if (Directory.Exists(resDir))
                {
                    if (subFolder.Length > 0)
                    {
                        resDir = Path.GetFullPath(Path.Combine(resDir, subFolder ?? ""));
                    }
                    if (Directory.Exists(resDir))
                    {
                        return resDir;
                    }
                }
                resDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyAttribute.Company, productAttribute.Product, @"Resources");
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking resDir in LocalApplicationData:" + resDir, null));
                if (Directory.Exists(resDir))
                {
                    if (subFolder.Length > 0)
                    {
                        resDir = Path.GetFullPath(Path.Combine(resDir, subFolder ?? ""));
                    }
                    if (Directory.Exists(resDir))
                    {
                        return resDir;
                    }
                }
                resDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), companyAttribute.Company, productAttribute.Product, @"Resources");
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Checking resDir in CommonApplicationData:" + resDir, null));
                if (Directory.Exists(resDir))
                {
                    if (subFolder.Length > 0)
                    {
                        resDir = Path.GetFullPath(Path.Combine(resDir, subFolder ?? ""));
                    }
                    if (Directory.Exists(resDir))
                    {
                        return resDir;
                    }
                }
                Flogger.WriteDiagnostic(Flogger.GetFlogDetail("GetAppResourceFolder Failed to find data", null));
                return "";
            }
        }
        /// <summary>
        /// Returns the FQ path to the application folder for an addin. Searches in the main app folder , then in all eVSMResources below it..
        /// </summary>
        /// <param name="subFolder"></param>
        /// <returns></returns>
        private static string GetAppFolder(string subFolder)
        {
            string folder = "";
            Assembly assembly = Assembly.GetExecutingAssembly();
            Uri codeBaseUrl = new Uri(assembly.CodeBase);
            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)
               assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0];
            AssemblyCompanyAttribute companyAttribute = (AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0];
            string appDir = new FileInfo(codeBaseUrl.LocalPath).Directory.FullName;

            // handle case where Common Data is in [appDir]\Resources
            {
                string resDir = Path.GetFullPath(Path.Combine(appDir, @"Resources\" + subFolder));
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }

            // handle case where Common Data is in [root]\ProgramData\Company\Product\Resources
            {
                string commonDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string resDir = Path.Combine(new string[] { commonDir, companyAttribute.Company, productAttribute.Product, @"Resources", subFolder });
                if (Directory.Exists(resDir))
                {
                    return resDir;
                }
            }

            // folder is still empty at this point and Directory.Exists("") is false, so control
            // always reaches the fallback below.
            if (Directory.Exists(folder))
            {
                return folder;
            }

            // handle case where only the eVSMResources folder is available
            if ((folder.Length.Equals(0)) || !Directory.Exists(folder))
            {
                // When the app folder path contains either of these names, the fallback points
                // three levels up into the design center's Resources folder.
                if (appDir.Contains("eVSMWpfApp") || appDir.Contains("DesignDataUnitTests"))
                {
                    folder = Path.GetFullPath(Path.Combine(appDir, @"..\\..\\..\\eVSM_DesignCenter\\Resources\\" + subFolder));
                }
                else
                {
                    // This path is returned without checking that it exists.
                    folder = Path.GetFullPath(Path.Combine(appDir, @"Resources\\" + subFolder));
                }
            }
            return folder;
        }
        /// <summary>
        /// Only an existing folder is saved. A path with a drive colon is later returned directly
        /// by GetProductsFolder; a relative one goes through the relative checks.
        /// </summary>
        public static bool SetProductsFolder(string folderName)
        {
            if (!Directory.Exists(folderName)) return false;
            Settings.Default.ProductsFolder = folderName;
            Settings.Default.Save();
            return true;
        }
        public static string GetProductsFolder()
        {
            return GetAppResourceFolder("Products");
        }
        /// <summary>
        /// Check to see if the file exists and has some contents
        /// </summary>
        /// <returns></returns>
        public static bool LogExists()
        {
            string logFileName = GetLogFilePath();
            bool fileExists = File.Exists(logFileName);
            if (!fileExists)
            {
                return false;
            }
            else
            {
                FileInfo fileInfo = new FileInfo(logFileName);
                return fileInfo.Length > 0;
            }
        }

        /// <summary>
        /// Delete the log file
        /// </summary>
        public static void DeleteLog()
        {
            string logFileName = GetLogFilePath();
            bool fileExists = File.Exists(logFileName);
            if (fileExists)
            {
                File.Delete(logFileName);
            }
        }

        /// <summary>
        /// If the log file is missing, it is created with a header line. If the data folder is
        /// missing, the user is warned and the message is dropped. The append and the remote post
        /// then run on a background task, so the caller does not wait.
        /// </summary>
        public static void WriteToLog(string msg)
        {
            string logFile = GetLogFilePath();
            // The message box below blocks the calling thread until it is dismissed.
            if (!File.Exists(logFile))
            {
                if (Directory.Exists(GetApplicationDataFolder()))
                {
                    File.WriteAllText(logFile, @"LogFile created" + "\r\n", Encoding.UTF8);
                }
                else
                {
                    MessageBox.Show("Unable to write to " + logFile + ": " + msg, "MellaLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }                
            }
            try
            {
                // The task is not awaited, and any exception inside it is swallowed, so logging
                // failures never reach the caller.
                Task.Run(() => { 
                    try
                    {
                        // The shared lock makes concurrent background writes append one after
                        // another instead of colliding on the file.
                        lock (logWriteLock)
                        {
                            using (StreamWriter w = File.AppendText(logFile))
                            {
                                Log(msg, w);
                            }
                            // HttpLog is not awaited, so the lock only covers its synchronous
                            // start, up to its first await.
                            Common.HttpLog("RM", System.Environment.UserName, GetVersionNumber(), Environment.MachineName, msg);
                        }
                    }
                    catch (Exception)
                    {
                        //Ignoring, This should not interupt the user flow.
                    }
                }); //fire and forget
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains("process cannot access the file"))
                {
                    return; //this is most likely caused by more than one instance of Visio launched at the same time.
                }
                throw;
            }
            catch (Exception)//ex
            {
                throw;
            }
        }
        /// <summary>
        /// Guards appends to the log file across the background tasks started by WriteToLog.
        /// </summary>
        private static object logWriteLock = new Object();
        /// <summary>
        /// Created on first access to TheHttpClient and reused for every later request.
        /// </summary>
        static HttpClient _httpClient = null;
        private static string theLogUrl = "http://applicationlog.example/Default.aspx";
        /// <summary>
        /// Singleton access to the HttpClient
        /// </summary>
        public static HttpClient TheHttpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient();
                }
                return _httpClient;
            }
        }

        public static string TheLogUrl
        {
            get
            {
                return theLogUrl;
            }
        }

        /// <summary>
        /// The getter never probes while the flag is false and the last check was under 120 seconds
        /// ago. For example, a failure 60 seconds ago returns false at once, while one 130 seconds
        /// ago triggers a new probe.
        /// </summary>
        public static bool InternetConnectionAvailable
        {
            get
            {
                if (!internetConnectionAvailable)
                {
                    if (DateTime.Now.Subtract(InternetConnectionLastChecked).TotalSeconds >= 120) //Keep trying here
                    {
                        // Force recheck by trying again.;
                    }
                    else
                    {
                        return internetConnectionAvailable;
                    }
                }
                // Once true, the getter returns true without probing again until the setter sets
                // it to false.
                if (!internetConnectionAvailable) //only try and revalidate if not already connected.
                {
                    try
                    {
                        // Wait blocks the caller. A failed request throws an AggregateException,
                        // which the catch records as offline with a fresh timestamp.
                        var task = TheHttpClient.GetStreamAsync("http://google.com/generate_204");
                        task.Wait();
                        if (task.IsCompleted)
                        {
                            task.Result.Dispose();
                            internetConnectionAvailable = true;
                            InternetConnectionLastChecked = DateTime.Now;
                        }
                    }
                    catch (Exception)
                    {
                        internetConnectionAvailable = false;
                        InternetConnectionLastChecked = DateTime.Now;
                    }
                }
                return internetConnectionAvailable;
            }
            set
            {
                // Setting the value also stamps the time. Setting false therefore starts the
                // 120-second wait before the next probe.
                internetConnectionAvailable = value;
                InternetConnectionLastChecked = DateTime.Now;
            }
        }
        private static DateTime internetConnectionLastChecked;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first read of InternetConnectionAvailable always
        /// probes.
        /// </summary>
        public static DateTime InternetConnectionLastChecked
        {
            get
            {
                return internetConnectionLastChecked;
            }
            set
            {
                internetConnectionLastChecked = value;
            }
        }

        /// <summary>
        /// Posts the message as a JSON object of string fields. The optional callback receives
        /// "OK", the cached notice, or an exception message; it gets nothing when the status is not
        /// 200 or when another web error is swallowed.
        /// </summary>
        public static async Task HttpLog(string appName, string userName, string version, string machineName, string notes, Func<string, string> callback = null)
        {
            string log_type = "debug";
            // The notes decide alert_name. For example, "Error: System.IO.IOException: ..."
            // matches the first pattern and becomes "exception". Text with two to five leading
            // characters before the fixed word in the second pattern becomes "feedback", and
            // everything else is "debug".
            if (System.Text.RegularExpressions.Regex.IsMatch(notes, "^.*:\\s{0,2}[A-Za-z0-9\\.]{0,30}\\..*Exception:"))
            {
                log_type = "exception";
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(notes, "^.{2,5}ticket")) 
            {
                log_type = "feedback";
            }
            // This placeholder is replaced by the serialized payload before any request is sent.
            string json = "{alert_name:\"error\"}";
            try
            {
                Dictionary<string, string> vals = new Dictionary<string, string>();
                vals.Add("ApplicationName", appName);
                vals.Add("ApplicationVersion", version);
                vals.Add("UserName", userName);
                vals.Add("MachineName", machineName);
                // The timestamp is local time formatted without an offset.
                vals.Add("_date", String.Format("{0:yyyy-MM-ddTHH:mm:ss}",DateTime.Now));
                vals.Add("alert_name", log_type);
                vals.Add("Notes", notes);


                json = JsonSerializer.Serialize<Dictionary<string, string>>(vals);
                var response = await TheHttpClient.PostAsync(TheLogUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                // Only an exact 200 counts as success here. Other statuses neither cache the
                // message nor drain the cache.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A successful post is taken to mean the endpoint is reachable, so earlier
                    // cached messages are resent. DeCacheLogMessages posts directly and does not
                    // call HttpLog, so this does not recurse.
                    await DeCacheLogMessages();
                    if (callback != null) callback("OK");
                }
            }
            catch (HttpRequestException hEx) when (hEx.InnerException is System.Net.WebException wEx)
            {
                // HttpClient wraps the web error. Only name-resolution failures are cached for
                // later. Other web errors are swallowed, and other exceptions only reach the
                // callback, so those messages are not kept.
                if (wEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    CacheLogMessage(json);
                    if (callback != null) callback("No internet, message cached");
                }
            }
            catch (Exception ex)
            {
                if (callback != null) callback(ex.Message);
            }
        }

        /// <summary>
        /// Cache a message to the message cache folder
        /// </summary>
        /// <param name="json"></param>
        private static string CacheLogMessage(string json)
        {
            string path = System.IO.Path.Combine(GetApplicationDataFolder(), "MessageCache");
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            string filename = System.IO.Path.Combine(path, System.Guid.NewGuid().ToString() + ".json");
            System.IO.File.WriteAllText(filename, json, Encoding.UTF8);
            return filename;
        }

        /// <summary>
        /// Parses form-style text into a dictionary. Values for the six known keys must end with
        /// "&amp;" or ";", and whatever text remains becomes Notes.
        /// </summary>
        public static Dictionary<string,string> GetCachedMessageBody(string parts)
        {

            string regexString = "(ApplicationName|ApplicationVersion|UserName|MachineName|_date|alert_name)=([^&;]*)(&|;)";
            Dictionary<string, string> args = new Dictionary<string, string>();
            var regex = new System.Text.RegularExpressions.Regex(regexString);
            var reMatches = regex.Matches(parts);
            // Matches are removed from last to first, so cutting one out never shifts the index of
            // a match still to be removed. A key that appears twice makes Add throw.
            for (int i = reMatches.Count - 1; i > -1; i--)
            {
                var theMatch = reMatches[i];
                args.Add(theMatch.Groups[1].Value, theMatch.Groups[2].Value);
                parts = (parts.Substring(0, theMatch.Index) + parts.Substring(theMatch.Index + theMatch.Length));
            }
            // For example, "UserName=u;Notes=hello" first removes "UserName=u;", leaving
            // "Notes=hello". That prefix is stripped, so Notes is "hello". A known key with no
            // trailing delimiter stays inside the Notes text.
            if (!string.IsNullOrEmpty(parts))
            {
                if (parts.StartsWith("Notes=")) parts = parts.Substring("Notes=".Length); //Tough to handle this in the regex
                args.Add("Notes", parts);  //Do this after we captured other name value pairs
            }
            return args;
        }

        /// <summary>
        /// Resends each cached .json file as is. A file is deleted only after a success response,
        /// so failed or rejected files stay for the next successful HttpLog.
        /// </summary>
        public static async Task DeCacheLogMessages()
        {
            string path = System.IO.Path.Combine(GetApplicationDataFolder(), "MessageCache");
            if (!System.IO.Directory.Exists(path)) return;

            string[] files = System.IO.Directory.GetFiles(path,"*.json");
            foreach (var file in files)
            {
                try
                {
                    // Empty files are skipped and left in place.
                    if (!System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length < 1) continue; //roll on
                    try
                    {
                        string json = System.IO.File.ReadAllText(file, Encoding.UTF8);
                        var response = await TheHttpClient.PostAsync(TheLogUrl, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                        // Any 2xx status counts as success here, while HttpLog itself requires
                        // exactly 200.
                        if (response.IsSuccessStatusCode)
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                    catch (WebException wEx)
                    {
                        Console.WriteLine("GetApplicationDataFolder returned empty string : " + wEx.Message);
                    }
                }
                catch(WebException ex)
                {
                    Console.WriteLine(ex.Message);
                    // This error stops the loop and leaves the rest of the cached files for a
                    // later attempt.
                    break;//No point looping though all the messeges if we are not up and connected.
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Each entry is a blank line, then "Log Entry : " with the local long time and date, two
        /// lines starting with "  :" (the second holding the message), and a dashed separator.
        /// </summary>
        public static void Log(string logMessage, TextWriter w)
        {
            try
            {
                w.Write("\r\nLog Entry : ");
                w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                w.WriteLine("  :");
                w.WriteLine("  :{0}", logMessage);
                w.WriteLine("-------------------------------");
            }
            catch (Exception)//ex
            {

                throw;
            }
        }
        /// <summary>
        /// Reads and discards every remaining line, leaving the reader at the end of the stream.
        /// </summary>
        public static void DumpLog(StreamReader r)
        {
            string line;
            while ((line = r.ReadLine()) != null)
            {
            }
        }

        /// <summary>
        /// Without a colon, the string is rejected before parsing. A null string throws at the
        /// Contains call.
        /// </summary>
        public static bool IsURI(string s)
        {
            //In recent versions of the .Net framework the Uri parser is very liberal. Valid formed URLs with a scheme and path can be parsed with Uri.TryCreate
            // Ex. "C:" is Valid. and Thus the http protocol check.
            if (!s.Contains(":")) return false;

            try
            {
                Uri myUri;
                // TryCreate leaves myUri null on failure, so an unparsable string returns false.
                // Otherwise only absolute URIs return true.
                Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out myUri);
                if (myUri == null) return false;
                return myUri.IsAbsoluteUri;
            }
            catch (Exception)// ex
            {
                throw;
            }
        }

        /// <summary>      /// Determines whether [is debug assembly] [the specified assembly].
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>
        ///   <c>true</c> if [is debug assembly] [the specified assembly]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDebugAssembly(Assembly assembly)
        {
            //  Get debug information about the assembly from its DebuggableAttribute.
            return assembly.GetCustomAttributes(false)
                .OfType<System.Diagnostics.DebuggableAttribute>().Select(attr => attr.IsJITTrackingEnabled)
                .FirstOrDefault();
        }

        /// <summary>
        /// Determines whether [is current assembly debug].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is current assembly debug]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsCurrentAssemblyDebug()
        {
            return IsDebugAssembly(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// True when a debugger is attached or any of the three development-environment variables
        /// is set for this process.
        /// </summary>
        public static bool IsRunningFromVisualStudio()
        {
            var vsHosting =
                System.Diagnostics.Debugger.IsAttached;
            var visualStudio =
                Environment.GetEnvironmentVariable("VisualStudioEdition") != null ||
                Environment.GetEnvironmentVariable("VisualStudioVersion") != null || // we've got VS 2015 now
                Environment.GetEnvironmentVariable("VSAPPIDDIR") != null;

            return vsHosting || visualStudio;
        }

        /// <summary>
        /// EnsureBrowserEmulationEnabled.  Enable WebBrowser control eumlation if running in Debug mode.  From http://microsoft.public.vsnet.ide.codedesign.narkive.com/hhZEpZwk/is-the-latest-wb8-registry-fix-for-all-windows-versions
        /// </summary>
        /// <param name="exename"></param>
        /// <param name="uninstall"></param>
        public static void EnsureBrowserEmulationEnabled(string exename = @"Visio.exe", bool uninstall = false)
        {
            try
            {
                string key = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
                // Uninstall opens the key for writing. If the key does not exist, reg is null, and
                // the resulting exception is swallowed by the empty catch.
                using (var reg = uninstall ? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true) : Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
                {
                    if (!uninstall)
                    {
                        object currentValue = reg.GetValue(exename);
#pragma warning disable CS8622
                        // The value is written only when none exists, so a value the user already
                        // has is kept.
                        if (currentValue == null)
                            reg.SetValue(exename, (uint)11001, Microsoft.Win32.RegistryValueKind.DWord); //EDGE Mode
#pragma warning restore CS8622
                    }
                    else
                    {
                        // If the value is missing, DeleteValue throws, and the empty catch below
                        // swallows it.
                        reg.DeleteValue(exename);
                    }
                }
            }
            catch { }
        }
    }
}
