/*
 * Static helpers that resolve install folders, installation state, version and UI language from
 * the local machine registry and the file system. Registry paths go through Set64BitPath, which
 * inserts the Wow6432Node segment on 64-bit systems, so every lookup here reads the 32-bit view of
 * the keys. WorkingDirectory and HPSAPath store their results in static fields on first successful
 * access. WorkingDirectory depends on IsHPSALowerThen8, which needs IsHPSAInstalled and
 * HPSAVersion. UILanguage prefers a validated test override, then a registry language, then a
 * mapping of the thread's UI culture.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HPSFReport
{
    internal class CommonUtil
    {
        public static bool IsDebugLogInited = false;

        #region Fields

        /// <summary>
        /// Filled by WorkingDirectory on first access. Once it is non-empty it is never recomputed,
        /// so an install or upgrade after that point is not seen until the process restarts.
        /// </summary>
        private static string _workingPath;
        /// <summary>
        /// Cache for HPSAPath, filled on the first successful access and returned unchanged
        /// afterwards.
        /// </summary>
        private static string _hpsaPath;

        #endregion

        /// <summary>
        /// Gets the CIP optin.
        /// </summary>
        /// <value>The CIP optin.</value>
        public static string CIPOptin
        {
            get
            {
                // A missing key gives an empty string rather than null. If the value exists but is
                // not a string type, such as a DWORD, the as cast below returns null.
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPSF");
                if (Key != null)
                {
                    return Key.GetValue("CIPOptin", "") as string;
                }
                else
                    return "";
            }
        }

        /// <summary>
        /// Gets whether or not the system is 64-bit.
        /// </summary>
        /// <value>True if 64-bit, otherwise false.</value>
        public static bool Is64BitSystem
        {
            get
            {
                // Every registry path and Program Files suffix built in this class branches on
                // this value.
                return Program.is64BitSystem();
            }
        }

        /// <summary>
        /// Term "path" is kept for backward compatibility. Now it stands for the framework path.
        /// </summary>
        public static string FrameworkPath
        {
            get
            {
                // On a 64-bit system " (x86)" is appended, so C:\Program Files becomes C:\Program
                // Files (x86). The result ends in a backslash, so callers append subfolder names
                // directly.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + (Is64BitSystem ? " (x86)" : "");
                path += @"\MellaDor\IXVEVO Support Solutions\";
                return path;
            }
        }

        internal static string WorkingDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(_workingPath))
                {
                    _workingPath = IsHPSALowerThen8 ? HPSAPath + "Resources\\" : FrameworkPath + "Modules\\";
                }

                return _workingPath;
            }
        }

        /// <summary>
        /// Returns whether the IXVEVO Support Assistant is installed on the system.
        /// </summary>
        /// <value>True if it is installed, otherwise false.</value>
        public static bool IsHPSAInstalled
        {
            get
            {
                //Note: HPCF is a different tool from the HPSA solution, just a component, no need to check HPCF
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPSF");
                // Both the registry key and the executable must exist; either one alone reports
                // not installed.
                bool isInstalled = File.Exists(HPSAPath + "\\HPSF.exe");
                if ((Key != null) && isInstalled)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Determines whether [is HPSA lower then8].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is HPSA lower then8]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsHPSALowerThen8
        {
            get
            {
                if (IsHPSAInstalled && new Version(HPSAVersion) < new Version("8.0.0.0"))
                    return true;
                else
                    return false;
            }
        }

        public static string HPSAVersion
        {
            get
            {
                try
                {
                    // A missing key makes OpenSubKey return null, so GetValue throws and the catch
                    // returns an empty string. An existing key without a Version value yields
                    // 0.0.0.0.
                    return Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport").GetValue("Version", "0.0.0.0") as string;
                }
                catch
                {
                    return "";
                }
            }
        }

        #region Registry Functions
        public static string Set64BitPath()
        {
            // The segment is inserted directly after Software\, so callers must build paths as
            // Software\ plus this value plus the rest.
            if (!Is64BitSystem)
                return String.Empty;
            else
                return @"Wow6432Node\";
        }
        #endregion

        #region Internal Properties
        /// <summary>
        /// Term "path" is kept for backward compatibility. Now it stands for the C:\ProgramFiles\MellaDor\IXVEVO Support Framework folder.
        /// </summary>
        public static string HPSAPath
        {
            get
            {
                // Returns the cached value once it is set, so the path is built only until the
                // first success.
                if (!string.IsNullOrEmpty(_hpsaPath))
                    return _hpsaPath;
                try
                {
                    _hpsaPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + (Is64BitSystem ? " (x86)" : "");
                    _hpsaPath += @"\MellaDor\IXVEVO Support Framework\";

                    return _hpsaPath;
                }
                catch
                {
                    // Null on failure is not cached, so the next access tries again.
                    return null;
                }
            }
        }
        #endregion

        #region UILanguage Functions

        ///<summary>
        ///set language Test mode language for development enviorment. HPSA want to use this variable to test on different language system.
        ///</summary>
        private static string TestModeLanguage
        {
            get
            {
                try
                {
                    // An absent value falls back to the string False. That string is also the "no
                    // override" marker UILanguage tests case-insensitively.
                    string language = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "MellaDor\\HPActiveSupport\\HPHC").GetValue("test_lang", "False") as string;

                    //An example of language value: "zh-TW", correct format "xx-XX"
                    System.Text.RegularExpressions.Regex Regex = new System.Text.RegularExpressions.Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                    // The regex is unanchored and would match inside a longer string, so the
                    // length check of 5 limits the value to exactly the xx-XX shape. For example,
                    // zh-TW passes but zh-TWX fails on length.
                    if ((language.Length != 5) || (!Regex.IsMatch(language)))
                        return "False";

                    return language;
                }
                catch
                {
                    return "False";
                }
            }
        }

        public static string UILanguage
        {
            get
            {
                //get development language
                if (TestModeLanguage.ToLowerInvariant() != "false")
                    return TestModeLanguage;

                // A missing HPHC key makes GetValue throw on null, and the catch falls back to the
                // thread culture mapping.
                try
                {
                    //Note: get the language from HPSA first, it may be different with the current culture, for example: MellaDor support assistant is not localized, but our thread(HPSF) is localized.
                    string hpSuppAsstLang = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"MellaDor\HPActiveSupport\HPHC").GetValue("Lang", "").ToString();

                    //An example of language value: "zh-TW", correct format "xx-XX"
                    System.Text.RegularExpressions.Regex Regex = new System.Text.RegularExpressions.Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                    // This is the same five-character check as TestModeLanguage. An empty or
                    // malformed value, such as en alone, is replaced by the thread mapping.
                    if ((hpSuppAsstLang.Length != 5) || (!Regex.IsMatch(hpSuppAsstLang)))
                    {
                        //hpsa is not installed, use our thread language.
                        hpSuppAsstLang = UILanguageFromThread;
                    }

                    return hpSuppAsstLang;
                }
                catch
                {
                    return UILanguageFromThread;
                }
            }
        }

        /// <summary>
        /// Maps the current UI culture to one of a fixed set of xx-XX codes by its two-letter
        /// prefix. The name is lower-cased first, so the exact comparisons against hyphenated names
        /// such as pt-br match regardless of the culture's casing.
        /// </summary>
        public static string UILanguageFromThread
        {
            get
            {
                // CurrentUICulture.Name is empty for the invariant culture, which skips the switch
                // and returns en-US below.
                string culture = System.Globalization.CultureInfo.CurrentUICulture.Name.ToLower();
                if (!String.IsNullOrEmpty(culture))
                {
                    switch (culture.Substring(0, 2))
                    {
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        // Catalan, Galician and Basque cultures all get the Spanish code.
                        case "ca":
                        case "gl":
                        case "eu":
                            return "es-ES";
                        case "pt":
                            {
                                // Only pt-br maps to pt-BR; bare pt or any other Portuguese
                                // culture maps to pt-PT.
                                if (culture == "pt-br")
                                    return "pt-BR";
                                else
                                    return "pt-PT";
                            }
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        // All three Norwegian prefixes collapse to nb-NO.
                        case "nb":
                        case "no":
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        // Every Serbian culture, whatever its script or region, maps to sr-BA.
                        case "sr":
                            return "sr-BA";
                        case "zh":
                            {
                                // Only zh-cn, zh-hk and zh-tw match exactly. Names such as
                                // zh-hans, zh-sg or zh-mo fall back to zh-CN.
                                if (culture == "zh-cn")
                                    return "zh-CN";
                                else if (culture == "zh-hk")
                                    return "zh-HK";
                                else if (culture == "zh-tw")
                                    return "zh-TW";
                                else
                                    return "zh-CN";
                            }
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        // Prefixes not listed, such as vi, default to en-US.
                        default:
                            return "en-US";
                    }
                }

                return "en-US";
            }
        }
        #endregion

        /// <summary>
        /// Reads a named value from HKLM, or from HKCU when currentUser is true, and closes the
        /// opened key in every case. When defaultValue is null, an empty string is the fallback for
        /// a missing value.
        /// </summary>
        internal static string GetValueAsString(string regPath, string regName, bool currentUser = false, object defaultValue = null)
        {
            RegistryKey key = null;
            try
            {
                if (currentUser)
                    key = Registry.CurrentUser.OpenSubKey(regPath);
                else
                    key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key != null)
                {
                    // The result goes through an as cast, so only string-typed registry values
                    // come back as text and other value types give null.
                    return defaultValue == null ? key.GetValue(regName, string.Empty) as string : key.GetValue(regName, defaultValue) as string;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // This also runs after the return inside the try, so the key handle is released on
                // every path.
                if (key != null)
                    key.Close();
            }
            // Reached when the key is missing or opening or reading it threw. For example, a
            // missing key with defaultValue 0 returns "0", and with no defaultValue it returns an
            // empty string.
            return defaultValue != null ? defaultValue.ToString() : string.Empty;
        }
    }
}
