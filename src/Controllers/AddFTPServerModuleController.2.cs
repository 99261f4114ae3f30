using System;
using Alnonix.Modules.DBBackupRestore.DataProvider;
using static Alnonix.Modules.DBBackupRestore.DataProvider.FTPServerEntry;
using YetaWF.Core.Localize;
using Alnonix.Modules.DBBackupRestore.Controllers;

using YetaWF.Core.Models;
using YetaWF.Core.Models.Attributes;
using Alnonix.Modules.DBBackupRestore.Models.Attributes;
namespace Alnonix.Modules.DBBackupRestore.Controllers {
    public partial class AddFTPServerModuleController {
        [Trim]
        public class AddModel {

            /// <summary>
            /// Required comes before FTPHostValidation here because that attribute assumes a
            /// non-empty string, so a blank host is caught by Required first.
            /// </summary>
            [Caption("Host")]
            [Description("The host address of the FTP server - e.g., ftp://YourFTPServer.com")]
            [UIHint("Text80"), StringLength(100), Required, Trim]
            [FTPHostValidation]
            public string Host { get; set; }

            [Description("Defines how the FTP server is accessed to upload backup files - Most FTP servers require authentication using a user name and password")]
            [Caption("Authentication"), UIHint("Enum")]
            public AuthEnum Authentication { get; set; }

            /// <summary>
            /// RequiredIf and ProcessIf tie this field to Authentication being Signon, so it is
            /// demanded only for sign-on servers.
            /// </summary>
            [Description("The user name used to access the FTP server")]
            [Caption("User Name"), UIHint("Text40"), StringLength(80), Trim]
            [RequiredIf(nameof(Authentication), AuthEnum.Signon)]
            [ProcessIf(nameof(Authentication), AuthEnum.Signon)]
            public string UserName { get; set; }

            [Description("The password used to log into the FTP server")]
            [Caption("Password"), UIHint("Password20"), StringLength(40), Trim]
            [RequiredIf(nameof(Authentication), AuthEnum.Signon)]
            [ProcessIf(nameof(Authentication), AuthEnum.Signon)]
            public string Password { get; set; }

            /// <summary>
            /// The range covers every valid TCP port number, so a value such as 70000 fails
            /// validation before any connection is tried.
            /// </summary>
            [Description("The port used to access the FTP server")]
            [Caption("Port"), UIHint("IntValue6"), Required, Trim, Range(0, 65535)]
            public int Port { get; set; }

            /// <summary>
            /// Creates a fresh FTPServerEntry and fills it from this model with
            /// ObjectSupport.CopyData, so the stored entry is a separate object from the posted
            /// form.
            /// </summary>
            public FTPServerEntry GetData() {
                FTPServerEntry data = new FTPServerEntry();
                ObjectSupport.CopyData(this, data);
                return data;
            }
        }
    }
}
