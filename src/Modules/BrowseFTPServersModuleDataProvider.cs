/*
 * Provides Guid-keyed storage of BrowseFTPServersModule definitions and marks it as an installable
 * model.
 */
using System;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;

namespace Alnonix.Modules.DBBackupRestore.Modules {

    public class BrowseFTPServersModuleDataProvider : YetaWF.DataProvider.ModuleDefinitionDataProvider<Guid, BrowseFTPServersModule>, YetaWF.Core.IO.IInstallableModel { }
}
