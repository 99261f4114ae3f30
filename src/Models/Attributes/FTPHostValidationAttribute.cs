using System;
using System.ComponentModel.DataAnnotations;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;

namespace Alnonix.Modules.DBBackupRestore.Models.Attributes {
    // Used to validate host names, such as ftp://host.example.com
    // The string is assumed to be non-empty when the data is validated - please use [Required] if appropriate
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class FTPHostValidationAttribute : RegexValidationBaseAttribute {

        /// <summary>
        /// Resolves localized error text keyed by this attribute type, using the default when no
        /// resource exists.
        /// </summary>
        private static string __ResStr(string name, string defaultValue, params object[] parms) {
            return ResourceAccess.GetResourceString(typeof(FTPHostValidationAttribute), name, defaultValue, parms);
        }

        public FTPHostValidationAttribute() : base(@"^\s*ftp://.*\s*$", 
				__ResStr("ftpHost", "The FTP server is invalid - it should be in the format ftp://hostname"), 
                __ResStr("ftpHost2", "The FTP server (field '{0}') is invalid - it should be in the format ftp://hostname"), 
                __ResStr("ftpHost3", "The FTP server '{0}' is invalid - it should be in the format ftp://hostname")
				) { }
    }
}
