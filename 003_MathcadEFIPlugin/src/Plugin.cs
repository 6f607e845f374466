/*
 * Exposes functions from native libraries in a userefi folder as SMath functions, by way of a
 * managed bridge type loaded from mcaduser.dll next to the plugin. Initialize unpacks an embedded
 * zip into the plugin directory, asks the bridge to load every DLL in userefi, and takes the
 * bridge's own function list. GetTermsHandled and ExpressionEvaluation report that list, and
 * NumericEvaluation passes each matching call to the bridge by its index in it. Dispose frees the
 * libraries and removes the helper and log files. Initialize must run first, because _functions
 * stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using SMath.Math;
using SMath.Manager;
using SMath.Math.Numeric;
using System.Runtime.InteropServices;
using System.Resources;
using System.Security.Permissions;

namespace MathcadEFIPlugin
{
    public class Plugin : IPluginLowLevelEvaluation, IPluginHandleEvaluation, IPluginMathNumericEvaluation
    {
        #region IPluginHandleEvaluation Members

        /// <summary>
        /// No other plugin assemblies are declared as needed, so an empty array is returned.
        /// </summary>
        public AssemblyInfo[] Dependences => new AssemblyInfo[0];

        /// <summary>
        /// Returns a new array copied from _functions, so callers can't change the list the bridge
        /// indexes into; it throws if Initialize has not run yet.
        /// </summary>
        public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
        {
            return _functions.ToArray();
        }

        #endregion

        #region { private }
        #region Fields

        /// <summary>
        /// After Initialize this is either an empty list or the very list held in the bridge's
        /// static field, so its positions are the indexes that NumericEvaluation sends back to the
        /// bridge.
        /// </summary>
        private List<TermInfo> _functions;

        #endregion

        #region Properties

        /// <summary>
        /// CodeBase is a file URI, and Uri.LocalPath turns it into a local path before the file
        /// name is removed.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codebase = Assembly.GetExecutingAssembly().CodeBase;
                return Path.GetDirectoryName(new Uri(codebase).LocalPath);
            }
        }

        /// <summary>
        /// Used only in the start-up log line; when the title attribute is missing or empty, the
        /// assembly file name without extension is used.
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string UserEfiDirectory
        {
            // The path ends in a separator, so it names the folder itself when combined or
            // searched.
            get { return Path.Combine(AssemblyDirectory, @"userefi\"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(AssemblyDirectory, @"log.txt"); }
        }

        /// <summary>
        /// IntPtr is 8 bytes only in a 64-bit process, so this reports the bitness of the running
        /// process, not of the OS.
        /// </summary>
        public static bool Is64Bit
        {
            get
            {
                return Marshal.SizeOf(typeof(IntPtr)) == 8;
            }
        }

        #endregion

        #region Methods

        // Checks whether writing to the given path is permitted
        private static bool CanWrite(string path)
        {
            // A failed Demand throws a security exception, and so does a file that is read-only
            // or locked when it is opened for appending. Either is turned into false, so logging
            // is skipped instead of breaking the caller.
            FileIOPermission permission = new FileIOPermission(FileIOPermissionAccess.Write, path);
            try
            {
                permission.Demand();
                using (File.Open(path, FileMode.Append, FileAccess.Write)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each line reads as "&lt;short date&gt; &lt;long time&gt; [INFO ] text". The tag is
        /// padded to the width of "[ERROR]", which keeps the message columns lined up.
        /// </summary>
        public static void LogInfo(string text)
        {
            if (!CanWrite(LogFile)) return;
            File.AppendAllText(LogFile,
                               String.Format("{0} {1} [INFO ] {2}{3}", 
                                                DateTime.Now.ToShortDateString(),
                                                DateTime.Now.ToLongTimeString(),
                                                text,
										        Environment.NewLine),
                               Encoding.UTF8);
        }

        /// <summary>
        /// Same line layout as LogInfo with the ERROR tag; if the log can't be written, the message
        /// is silently dropped.
        /// </summary>
        public static void LogError(string text)
        {
            if (!CanWrite(LogFile)) return;
            File.AppendAllText(LogFile,
                               String.Format("{0} {1} [ERROR] {2}{3}",
                                                DateTime.Now.ToShortDateString(),
                                                DateTime.Now.ToLongTimeString(),
                                                text,
                                                Environment.NewLine),
                               Encoding.UTF8);
        }

        //
        // Unzipping files from byte array to directory
        //
        public static void Unzip(byte[] ByteArray, string DestPath)
        {
            // SharpZipLib is loaded from embedded bytes and reached only by reflection, so no
            // reference to it is needed at build time.
            Assembly SharpZipLibAssembly = Assembly.Load(Properties.Resources.SharpZipLib);
            Type ZipInputStreamType = SharpZipLibAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipInputStream");
            object zipInputStream = Activator.CreateInstance(ZipInputStreamType, new MemoryStream(ByteArray));
            Type ZipEntryType = SharpZipLibAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry");
            object currentEntry;
            while ((currentEntry = ZipInputStreamType.InvokeMember("GetNextEntry",
                                                                   BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                                                                   null,
                                                                   zipInputStream,
                                                                   null)) != null)
            {
                // Directories are created and entries that are neither files nor directories are
                // skipped. Existing files are kept as they are, so files already on disk are never
                // overwritten.
                bool isFile = (bool)ZipEntryType.GetProperty("IsFile").GetValue(currentEntry, null);
                bool isDirectory = (bool)ZipEntryType.GetProperty("IsDirectory").GetValue(currentEntry, null);
                string entryName = (string)ZipEntryType.GetProperty("Name").GetValue(currentEntry, null);

                if (String.IsNullOrEmpty(entryName)) continue;
                entryName = Path.Combine(DestPath, entryName);

                try
                {
                    if (isDirectory)
                    {
                        if (!Directory.Exists(entryName)) Directory.CreateDirectory(entryName);
                        continue;
                    }

                    if (!isFile) continue;
                    if (File.Exists(entryName)) continue;

                    // The buffer is filled 2048 bytes at a time until Read returns zero; a
                    // 5000-byte entry takes reads of 2048, 2048 and 904 bytes, then 0.
                    int size = 2048;
                    byte[] data = new byte[2048];
                    using (FileStream streamWriter = File.Create(entryName))
                    {
                        while (true)
                        {
                            size = (int)ZipInputStreamType.InvokeMember("Read",
                                                                        BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                                                                        null,
                                                                        zipInputStream,
                                                                        new object[] { data, 0, data.Length });
                            streamWriter.Write(data, 0, size);
                            if (size <= 0) break;
                        }
                        streamWriter.Close();
                    }
                }
                catch (Exception e)
                {
                    // A part-written file would be skipped as existing from then on, so it is
                    // removed to be extracted again next time.
                    LogError("[Plugin.Unzip()] " + e.Message);
                    if (File.Exists(entryName)) File.Delete(entryName);
                }
            }

            ZipInputStreamType.InvokeMember("Close",
                                            BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance,
                                            null,
                                            zipInputStream,
                                            null);
           
        }

        #endregion
        #endregion


        #region IPluginLowLevelEvaluation Members

        /// <summary>
        /// Starts with an empty list, so the final count log, GetTermsHandled and both evaluation
        /// methods still work when loading stops early or fails.
        /// </summary>
        public void Initialize()
        {
            _functions = new List<TermInfo>();

            // Derive the build date from the assembly version
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            int buildNumber = version.Build;
            int revision = version.Revision;
            // The build number is a day count added to the start of 2000, and the revision counts
            // two-second steps; a revision of 1000 adds 2000 seconds, which is 33 minutes 20
            // seconds.
            DateTime buildDate = new DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(buildNumber);
            buildDate = buildDate.AddSeconds(2 * revision);

            LogInfo(String.Format("[Plugin.Initialize()] {0}, version {1}, {2} {3}",
                                  AssemblyTitle,
                                  version,
                                  buildDate.ToLongDateString(), buildDate.ToLongTimeString()
                                  ));

            try
            {
                LogInfo("[Plugin.Initialize()] Is64Bit() = " + Is64Bit);

                // Throwing here jumps to the catch below, so on a 64-bit process the error is
                // logged and no functions are loaded.
                if (Is64Bit)
                {
                    throw new Exception("64bit platform not supported.");
                }

                // Unzip resources to plugin assembly directory
                Unzip(Properties.Resources.userefi, AssemblyDirectory);

                // A missing folder is created so that DLLs can be dropped in later. This return
                // and the next one leave the try early, so the closing "Successfully" line is not
                // logged.
                if (!Directory.Exists(UserEfiDirectory))
                {
                    Directory.CreateDirectory(UserEfiDirectory);
                    return;
                }
                if (Directory.GetFiles(UserEfiDirectory, "*.dll").Length == 0) return;

                //
                // Load all functions from ~userefi~ folder
                //
                Type managerType = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll")).GetType("MathcadEFI.CEFIManager");
                if (managerType != null)
                {
                    // Load the *.dll files in UserEfiDirectory
                    managerType.InvokeMember("LoadLibraries",
                                                       BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                                                       null, null,
                                                       new object[] { UserEfiDirectory });

                    // The list is taken by reference from the bridge's static field, so its order
                    // matches the indexes the bridge expects in NumericEvaluation.
                    _functions = (List<TermInfo>)managerType.GetField("TermInfoFuncN", BindingFlags.GetField | BindingFlags.Public | BindingFlags.Static).GetValue(null);
                }

                foreach (TermInfo current in _functions)
                {
                    LogInfo(String.Format("[Plugin.Initialize()] {0}({1}) - {2}", current.Text, current.ArgsCount, current.Description));
                }
            }
            catch (Exception e)
            {
                LogError("[Plugin.Initialize()] " + e.Message);
            }

            LogInfo(String.Format("[Plugin.Initialize()] Successfully. {0} functions loaded.", _functions.Count));
        }

        /// <summary>
        /// Library freeing and log removal are in separate try blocks, so the log is deleted even
        /// when freeing fails.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Free all loaded libraries
                Type managerType = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll")).GetType("MathcadEFI.CEFIManager");
                if (managerType != null)
                {
                    managerType.InvokeMember("FreeLibraries",
                                             BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                                             null,
                                             null,
                                             null);
                }

                // Delete helper file
                string helperFile = Path.Combine(UserEfiDirectory, "efi.txt");
                // Any error logged by the catch below goes into the log file, and the next step
                // deletes that file.
                if (File.Exists(helperFile)) File.Delete(helperFile);
            }
            catch (Exception e)
            {
                LogError("[Plugin.Initialize()] " + e.Message);
            }           

            // Delete log file
            try
            {
                if (File.Exists(LogFile)) File.Delete(LogFile);
            }
            catch { }
        }

        #region Unused methods

        /// <summary>
        /// A function is claimed when its name and argument count match an entry, since the Term is
        /// built from both; the actual value is computed in NumericEvaluation.
        /// </summary>
        public bool ExpressionEvaluation(Term root, Term[][] args, ref Store context, ref Term[] result)
        {
            if (root.Type != TermType.FUNCTION) return false;

            foreach (TermInfo function in _functions)
            {
                Term term = new Term(function.Text, TermType.FUNCTION, function.ArgsCount);
                if (term.Equals(root)) return true;
            }

            return false;
        }

        #endregion

        #endregion

        #region IPluginMathNumericEvaluation Members

        /// <summary>
        /// The bridge type is looked up from mcaduser.dll on every call. Only the first entry that
        /// matches by name and argument count is tried, and its result is returned even when the
        /// call fails.
        /// </summary>
        public bool NumericEvaluation(Term value, TNumber[] args, ref TNumber result)
        {
            if (value.Type != TermType.FUNCTION) return false;

            Type managerType = Assembly.LoadFile(Path.Combine(AssemblyDirectory, "mcaduser.dll")).GetType("MathcadEFI.CEFIManager");
            for (int i = 0; i < _functions.Count; i++)
            {
                TermInfo currentTermInfo = _functions[i];

                Term term = new Term(currentTermInfo.Text, TermType.FUNCTION, currentTermInfo.ArgsCount);
                if (!term.Equals(value)) continue;

                // The position i is passed along with the call so the bridge can pick the library
                // function, which relies on _functions being the bridge's own list.
                Object[] invokeArgs = new Object[] { i, value, args, result };
                bool invokeResult = false;
                try
                {
                    invokeResult = (bool)managerType.InvokeMember("NumericEvaluation",
                                                                   BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                                                                   null,
                                                                   null,
                                                                   invokeArgs);

                    // InvokeMember writes ref and out parameters back into the argument array, so
                    // the value computed by the bridge is read from slot 3.
                    result = (TNumber)invokeArgs[3];
                }
                catch (Exception e)
                {
                    LogError("[Plugin.NumericEvaluation()] " + String.Format("{0}({1}) {2}", value.Text, value.ArgsCount, e.Message));
                }

                // After an exception this is still false, and result keeps the value it came in
                // with.
                return invokeResult;
            }

            // Reached when no loaded function matches the name and argument count, so SMath can
            // evaluate the call some other way.
            return false;
        }

        #endregion
    }
}
