/*
 * Holds shared constants and static helpers for the auditing code. These cover registry locations
 * and value names for per-domain settings, and a reversible string scrambler for stored values.
 * There are also helpers to record the last error, read a domain's license status, and turn a site
 * URL into a file-safe name. Registry paths switch to the Wow6432Node view on a 64-bit OS. Some
 * key names carry a leading backslash so they can be appended to a path; the others are bare
 * names.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace SPAuditCS
{
    public static class Common
    {
        /// <summary>
        /// These are the three choices for which site collections are audited: only the selected
        /// ones, all except the selected ones, or every site.
        /// </summary>
        public const string AuditSiteSelectedRule_SelectedOnly = "Selected Only";
        public const string AuditSiteSelectedRule_AllButExcludeSelected = "All but Exluding Selected";
        public const string AuditSiteSelectedRule_AllSites = "All Sites";

        #region REGSITRY ENTRY

        /// <summary>
        /// This is a full path including the root key name, the form Registry.SetValue accepts. On
        /// a 64-bit OS it points into Wow6432Node, the 32-bit registry view.
        /// </summary>
        public static string RegistryEditPath
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\SysazoAuditor Suite\SysazoAuditor Suite\SpOnlineDomainsList";
                }
                else
                {
                    return @"HKEY_LOCAL_MACHINE\SOFTWARE\SysazoAuditor Suite\SysazoAuditor Suite\SpOnlineDomainsList";
                }
            }
        }

        public static string RegistryLastErrorKey
        {
            get { return @"\LastErrorMsg"; }
        }

        /// <summary>
        /// Last error message of the auditing process is saved under following registry name
        /// </summary>
        public static string RegistryLastErrorValueName
        {
            get { return "LastErrorMsg"; }
        }

        public static string GlobalAdminInfoKey
        {
            get { return @"Globaladmininfo"; }
        }

        public static string RegistryLicenceKey
        {
            get { return @"LicInfo"; }
        }

        public static string RegistryLicenceStatusValueName
        {
            get { return @"Status"; }
        }

        #endregion REGISTRY ENTRY

        public static string RegistryLASPath
        {
            get
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    return @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\SysazoAuditor Suite\SysazoAuditor Suite";
                }
                else
                {
                    return @"HKEY_LOCAL_MACHINE\SOFTWARE\SysazoAuditor Suite\SysazoAuditor Suite";
                }
            }
        }

        public static string SiteCollectionsToAuditKey
        {
            get { return @"MailboxesToAudit"; }
        }

        public static string ObjectsToAuditKey
        {
            get { return @"\ObjectstoAudit"; }
        }

        public static string OperationsToAuditKey
        {
            get { return @"\OperationstoAudit"; }
        }

        public static string AuditDatabaseServerInfoKey
        {
            get { return @"\Auditdatabaseinfo"; }
        }

        public static string UserIdValueName
        {
            get { return "m_strUserID"; }
        }
        public static string PasswordValueName
        {
            get { return "m_strPass"; }
        }

        public static string AuditCollectRuleValueName
        {
            get { return "m_strMBCombo"; }
        }

        public static string SiteCollectionsSelectedValueName
        {
            get { return "strMBSPList"; }
        }

        public static string ListValuesValueName
        {
            get { return "strListValues"; }
        }

        public static string AuditServerSQLServerNameValueName
        {
            get { return "strServerName"; }
        }

        public static string AuditServerSQLServerLoginValueName
        {
            get { return "strLogin"; }
        }

        public static string AuditServerSQLServerPasswordValueName
        {
            get { return "strPassword"; }
        }

        public static string AuditServerSQLServerDBName
        {
            get { return "strDBName"; }
        }

        /// <summary>
        /// The format gives a four-digit year and then a two-digit month and day; each slash
        /// becomes the culture's date separator unless the invariant culture is used.
        /// </summary>
        public static string DefaultDateFormatForRegistry
        {
            get { return "yyyy/MM/dd"; }
        }

        #region CRYPTOSTUFF

        /// <summary>
        /// Reverses EncryptString. The input is reversed and read two hex digits at a time; each
        /// pair is XORed with 9000 and cut to its low byte. The byte is converted from the ANSI
        /// code page to UTF-16, and the first resulting byte becomes the character. Example: "96"
        /// reverses to "69", and 0x69 XOR 9000 is 0x2341, whose low byte 0x41 gives 'A'. Empty
        /// input returns empty, and an odd length makes Substring throw.
        /// </summary>
        public static string DecryptString(string encryptedString)
        {
            var text = "";
            var hexString = "";
            foreach (var ch in encryptedString.Reverse())
            {
                hexString = hexString + ch;
            }
            while (hexString.Length != 0)
            {
                var hexPair = hexString.Substring(0, 2);
                hexString = hexString.Substring(2);
                var code = Convert.ToInt32(hexPair, 16) ^ 9000;

                var bytes = new byte[] { (byte)code };
                var unicode = Encoding.Convert(Encoding.Default, Encoding.Unicode, bytes);
                text = text + Convert.ToChar(unicode[0]);
            }
            return text;
        }

        /// <summary>
        /// Each character code is XORed with 9000 and written as uppercase hex, with every leading
        /// 2 or 3 digit trimmed; the whole hex string is then reversed. Example: 'A' is 0x41, the
        /// XOR gives 0x2369, trimming leaves "69", and reversing yields "96".
        /// </summary>
        public static string EncryptString(string plainString)
        {
            var encryptedString = "";
            var hexString = "";
            foreach (var ch in plainString)
            {
                var code = Convert.ToInt64(ch) ^ 9000L;
                hexString += code.ToString("X").TrimStart("23".ToCharArray());
            }
            foreach (var ch in hexString.Reverse())
            {
                encryptedString = encryptedString + ch;
            }
            return encryptedString;
        }

        #endregion CRYPTOSTUFF

        /// <summary>
        /// Expands %SystemDrive% on each read, giving a folder path with a trailing backslash.
        /// </summary>
        public static string SharePointSiteAuditLogsPath
        {
            get { return Environment.ExpandEnvironmentVariables(@"%SystemDrive%\SharePointSiteAuditLogs\"); }
        }

        public static string SiteAuditPageUrl
        {
            get { return @"/_layouts/15/CustomizeReport.aspx?ReportId=f43c916f-4450-4737-b889-8078c9826841&Category=Auditing"; }
        }

        /// <summary>
        /// Registry.SetValue creates the key if it is absent. Any failure is swallowed, so
        /// recording an error never throws.
        /// </summary>
        public static void SetLastError(string errorMessage)
        {
            try
            {
                Registry.SetValue(RegistryEditPath, RegistryLastErrorValueName, errorMessage);
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the domain's LicInfo subkey holds a Status value of true in any letter
        /// case. Everything after the first backslash is kept, because OpenSubKey on LocalMachine
        /// takes a path relative to that root. A missing domain key, license key or Status value
        /// causes a null dereference instead of a false result.
        /// </summary>
        public static bool CheckLicense(string domainName)
        {
            var isPaid = false;
            var subkeyPath = RegistryEditPath.Substring(RegistryEditPath.IndexOf("\\") + 1);
            var baseKey = Registry.LocalMachine.OpenSubKey(subkeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);

            using (baseKey)
            {
                using (var licenseKey = baseKey.OpenSubKey(domainName).OpenSubKey(RegistryLicenceKey))
                {
                    var status = licenseKey.GetValue(RegistryLicenceStatusValueName).ToString();
                    if (status.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        isPaid = true;
                    }
                    licenseKey.Close();
                    licenseKey.Dispose();
                }
                baseKey.Close();
                baseKey.Dispose();

            }
            return isPaid;
        }

        // returns: same format in which registry has corresponding values
        public static string AlterUrlToFileName(string urlString)
        {
            // Need to remove  https:// http://
            var fileName = urlString;
            // Everything up to and including the first :// is dropped.
            if (urlString.ToLower().Contains("://"))
            {
                fileName = urlString.Substring(urlString.IndexOf("://") + 3);
            }
            fileName = fileName.Replace("/", "");
            return fileName;
        }
    }
}
