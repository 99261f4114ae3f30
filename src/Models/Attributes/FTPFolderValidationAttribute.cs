/*
 * Validates that a property holds an FTP folder path beginning with "/". Whitespace is allowed
 * around the path, so " /backups" passes but "backups" fails.
 */
using System;
using System.ComponentModel.DataAnnotations;
using YetaWF.Core.Localize;
using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;

namespace Alnonix.Modules.DBBackupRestore.Models.Attributes {
    // The string is assumed to be non-empty when the data is validated - please use [Required] if appropriate
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class FTPFolderValidationAttribute : RegexValidationBaseAttribute {

        private static string __ResStr(string name, string defaultValue, params object[] parms) {
            return ResourceAccess.GetResourceString(typeof(FTPFolderValidationAttribute), name, defaultValue, parms);
        }

        /// <summary>
        /// The base class receives three messages: a generic one, one that names the field and one
        /// that names the rejected value.
        /// </summary>
        public FTPFolderValidationAttribute() : base("^\\s*/.*\\s*$", __ResStr("ftpFolder", "The FTP folder is invalid - It must start with /"), __ResStr("ftpFolder2", "The FTP folder (field '{0}') is invalid - It must start with /"), __ResStr("ftpFolder3", "The FTP folder '{0}' is invalid - It must start with /")) { }
    }
}
