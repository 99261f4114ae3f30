/*
 * Provides Guid-keyed storage of BrowseServerModule definitions and marks it as an installable
 * model.
 */
using System;
using YetaWF.Core.Localize;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Modules;

namespace Alnonix.Modules.DBBackupRestore.Modules {

    public class BrowseServerModuleDataProvider : YetaWF.DataProvider.ModuleDefinitionDataProvider<Guid, BrowseServerModule>, YetaWF.Core.IO.IInstallableModel { }
}
