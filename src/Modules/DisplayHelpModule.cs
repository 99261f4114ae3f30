/*
 * Defines the help module. Its Contents text is saved with the module. The account, version,
 * feature, transport, address, opsys and upgrade-link fields are marked DontSave, so they live
 * only on the current instance and are not stored.
 */
using System;
using YetaWF.Core.IO;
using YetaWF.Core.Localize;
using YetaWF.Core.Modules;
using YetaWF.Core.Serializers;
using YetaWF.Core.Models.Attributes;
using YetaWF.Core.Support;
using YetaWF.DataProvider;

namespace Alnonix.Modules.DBBackupRestore.Modules;

public class DisplayHelpModuleDataProvider : ModuleDefinitionDataProvider<Guid, DisplayHelpModule>, IInstallableModel { }

[UniqueModule(UniqueModuleStyle.NonUnique)]
[ModuleGuid("{2c419ece-0948-4a5b-91cb-2cfb1602f35b}")]

public class DisplayHelpModule : ModuleDefinition {

    /// <summary>
    /// Uses the Display view with form buttons and search turned off; the literal "ubackup" fills
    /// the placeholder in the summary.
    /// </summary>
    public DisplayHelpModule() {
        Title = this.__ResStr("modTitle", "Help");
        Name = this.__ResStr("modName", "Help");
        Description = this.__ResStr("modSummary", "Displays help for {0}", "ubackup");
        DefaultViewName = StandardViews.Display;

        ShowFormButtons = false;
        UsePartialFormCss = false; 
        WantSearch = false;
    }

    /// <summary>
    /// Contents holds the help text, edited as a text area with page and image browsing enabled and
    /// Flash browsing disabled.
    /// </summary>
    [AdditionalMetadata("PageBrowse", true)]
    [Caption("Contents"), Description("Defines the module contents")]
    [UIHint("TextArea"), AdditionalMetadata("ImageBrowse", true), AdditionalMetadata("FlashBrowse", false)]
    [StringLength(0)]
    [Category("General")]
    public string? Contents { get; set; }

    /// <summary>
    /// DontSave keeps this and the following properties out of the stored module definition, so
    /// they hold no value until something assigns them.
    /// </summary>
    [DontSave]
    public DataProvider.CommDataProvider.AccountInfo? AccountInfo { get; set; }
    [DontSave]
    public string? NewVersion { get; set; }
    [DontSave]
    public string? CurrentVersion { get; set; }
    [DontSave]
    public DataProvider.CommDataProvider.FeaturesInfo? Features { get; set; }
    [DontSave]
    public DataProvider.CommDataProvider.AccountInfo.Transport? SMS { get; set; }
    [DontSave]
    public DataProvider.CommDataProvider.AccountInfo.Transport? Email { get; set; }
    [DontSave]
    public string? EmailAddress { get; set; }
    [DontSave]
    public string? Opsys { get; set; }
    [DontSave]
    public string? UpgradeLink { get; set; }

    public override IModuleDefinitionIO GetDataProvider() {
        return new DisplayHelpModuleDataProvider();
    }
    public override SerializableList<AllowedRole> DefaultAllowedRoles => UserLevel_DefaultAllowedRoles;
}
