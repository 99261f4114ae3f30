/*
 * Stores EditFTPServerModule definitions keyed by Guid, installable with the package.
 */
using System;
using YetaWF.Core.IO;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Modules;

public class EditFTPServerModuleDataProvider : ModuleDefinitionDataProvider<Guid, EditFTPServerModule>, IInstallableModel { }
