#pragma warning disable CS1591
namespace PelveNor.Desktop.Locale {
    public static class Strings {
        private static System.Resources.ResourceManager _rm;
        private static System.Globalization.CultureInfo _culture;

        public static System.Resources.ResourceManager ResourceManager {
            get {
                return object.ReferenceEquals(_rm, null) ? (_rm = new System.Resources.ResourceManager("PelveNor.Desktop.Locale.Strings", typeof(Strings).Assembly)) : _rm;
            }
        }

        public static System.Globalization.CultureInfo Culture {
            get { return _culture; }
            set { _culture = value; }
        }

        public static string AIModels {
            get { return ResourceManager.GetString("AIModels", _culture) ?? "AIModels"; }
        }

        public static string About {
            get { return ResourceManager.GetString("About", _culture) ?? "About"; }
        }

        public static string AboutAuthor {
            get { return ResourceManager.GetString("AboutAuthor", _culture) ?? "AboutAuthor"; }
        }

        public static string AboutDescription {
            get { return ResourceManager.GetString("AboutDescription", _culture) ?? "AboutDescription"; }
        }

        public static string AboutNoCloud {
            get { return ResourceManager.GetString("AboutNoCloud", _culture) ?? "AboutNoCloud"; }
        }

        public static string AboutPelveNor {
            get { return ResourceManager.GetString("AboutPelveNor", _culture) ?? "AboutPelveNor"; }
        }

        public static string Activate {
            get { return ResourceManager.GetString("Activate", _culture) ?? "Activate"; }
        }

        public static string ActivateLicense {
            get { return ResourceManager.GetString("ActivateLicense", _culture) ?? "ActivateLicense"; }
        }

        public static string ActivateOnline {
            get { return ResourceManager.GetString("ActivateOnline", _culture) ?? "Activate Online"; }
        }

        public static string ActivateOnlineHint {
            get { return ResourceManager.GetString("ActivateOnlineHint", _culture) ?? "ActivateOnlineHint"; }
        }

        public static string AddFolder {
            get { return ResourceManager.GetString("AddFolder", _culture) ?? "AddFolder"; }
        }

        public static string AddFolderWithVideos {
            get { return ResourceManager.GetString("AddFolderWithVideos", _culture) ?? "AddFolderWithVideos"; }
        }

        public static string AddTag {
            get { return ResourceManager.GetString("AddTag", _culture) ?? "AddTag"; }
        }

        public static string AddTagDots {
            get { return ResourceManager.GetString("AddTagDots", _culture) ?? "AddTagDots"; }
        }

        public static string RemoveTagDots {
            get { return ResourceManager.GetString("RemoveTagDots", _culture) ?? "RemoveTagDots"; }
        }

        public static string BulkRemoveTagTitle {
            get { return ResourceManager.GetString("BulkRemoveTagTitle", _culture) ?? "BulkRemoveTagTitle"; }
        }

        public static string StatusTagsRemoved {
            get { return ResourceManager.GetString("StatusTagsRemoved", _culture) ?? "StatusTagsRemoved"; }
        }

        public static string StatusNoTagsToRemove {
            get { return ResourceManager.GetString("StatusNoTagsToRemove", _culture) ?? "StatusNoTagsToRemove"; }
        }

        public static string SelectTagsToRemove {
            get { return ResourceManager.GetString("SelectTagsToRemove", _culture) ?? "SelectTagsToRemove"; }
        }

        public static string RemoveSelected {
            get { return ResourceManager.GetString("RemoveSelected", _culture) ?? "RemoveSelected"; }
        }

        public static string AddToLibrary {
            get { return ResourceManager.GetString("AddToLibrary", _culture) ?? "AddToLibrary"; }
        }

        public static string RemoveFromLibrary {
            get { return ResourceManager.GetString("RemoveFromLibrary", _culture) ?? "RemoveFromLibrary"; }
        }

        public static string DeleteDots {
            get { return ResourceManager.GetString("DeleteDots", _culture) ?? "DeleteDots"; }
        }

        public static string DeleteAssetsTitle {
            get { return ResourceManager.GetString("DeleteAssetsTitle", _culture) ?? "DeleteAssetsTitle"; }
        }

        public static string DeleteAssetsMessage {
            get { return ResourceManager.GetString("DeleteAssetsMessage", _culture) ?? "DeleteAssetsMessage"; }
        }

        public static string DeleteFromAppOnly {
            get { return ResourceManager.GetString("DeleteFromAppOnly", _culture) ?? "DeleteFromAppOnly"; }
        }

        public static string DeleteFromAppAndDisk {
            get { return ResourceManager.GetString("DeleteFromAppAndDisk", _culture) ?? "DeleteFromAppAndDisk"; }
        }

        public static string GroupMenu {
            get { return ResourceManager.GetString("GroupMenu", _culture) ?? "GroupMenu"; }
        }

        public static string CreateGroupDots {
            get { return ResourceManager.GetString("CreateGroupDots", _culture) ?? "CreateGroupDots"; }
        }

        public static string AddToGroup {
            get { return ResourceManager.GetString("AddToGroup", _culture) ?? "AddToGroup"; }
        }

        public static string RemoveFromGroup {
            get { return ResourceManager.GetString("RemoveFromGroup", _culture) ?? "RemoveFromGroup"; }
        }

        public static string CreateGroupPrompt {
            get { return ResourceManager.GetString("CreateGroupPrompt", _culture) ?? "CreateGroupPrompt"; }
        }

        public static string CreateGroupTitle {
            get { return ResourceManager.GetString("CreateGroupTitle", _culture) ?? "CreateGroupTitle"; }
        }

        public static string StatusGroupCreated {
            get { return ResourceManager.GetString("StatusGroupCreated", _culture) ?? "StatusGroupCreated"; }
        }

        public static string StatusAddedToGroup {
            get { return ResourceManager.GetString("StatusAddedToGroup", _culture) ?? "StatusAddedToGroup"; }
        }

        public static string StatusRemovedFromGroup {
            get { return ResourceManager.GetString("StatusRemovedFromGroup", _culture) ?? "StatusRemovedFromGroup"; }
        }

        public static string DetectSeriesMenu {
            get { return ResourceManager.GetString("DetectSeriesMenu", _culture) ?? "DetectSeriesMenu"; }
        }

        public static string DetectSeriesTitle {
            get { return ResourceManager.GetString("DetectSeriesTitle", _culture) ?? "DetectSeriesTitle"; }
        }

        public static string DetectSeriesIntro {
            get { return ResourceManager.GetString("DetectSeriesIntro", _culture) ?? "DetectSeriesIntro"; }
        }

        public static string DetectSeriesNoneFound {
            get { return ResourceManager.GetString("DetectSeriesNoneFound", _culture) ?? "DetectSeriesNoneFound"; }
        }

        public static string DetectSeriesCreateBtn {
            get { return ResourceManager.GetString("DetectSeriesCreateBtn", _culture) ?? "DetectSeriesCreateBtn"; }
        }

        public static string SelectAll {
            get { return ResourceManager.GetString("SelectAll", _culture) ?? "SelectAll"; }
        }

        public static string SelectNone {
            get { return ResourceManager.GetString("SelectNone", _culture) ?? "SelectNone"; }
        }

        public static string SearchDots {
            get { return ResourceManager.GetString("SearchDots", _culture) ?? "SearchDots"; }
        }

        public static string FfmpegTitle {
            get { return ResourceManager.GetString("FfmpegTitle", _culture) ?? "FfmpegTitle"; }
        }

        public static string FfmpegDescription {
            get { return ResourceManager.GetString("FfmpegDescription", _culture) ?? "FfmpegDescription"; }
        }

        public static string FfmpegDownloadStatus {
            get { return ResourceManager.GetString("FfmpegDownloadStatus", _culture) ?? "FfmpegDownloadStatus"; }
        }

        public static string FfmpegDownloadComplete {
            get { return ResourceManager.GetString("FfmpegDownloadComplete", _culture) ?? "FfmpegDownloadComplete"; }
        }

        public static string StatusSeriesGroupsCreated {
            get { return ResourceManager.GetString("StatusSeriesGroupsCreated", _culture) ?? "StatusSeriesGroupsCreated"; }
        }

        public static string OpenGroup {
            get { return ResourceManager.GetString("OpenGroup", _culture) ?? "OpenGroup"; }
        }

        public static string RenameGroupDots {
            get { return ResourceManager.GetString("RenameGroupDots", _culture) ?? "RenameGroupDots"; }
        }

        public static string DeleteGroup {
            get { return ResourceManager.GetString("DeleteGroup", _culture) ?? "DeleteGroup"; }
        }

        public static string SetAsCover {
            get { return ResourceManager.GetString("SetAsCover", _culture) ?? "SetAsCover"; }
        }

        public static string RenameGroupPrompt {
            get { return ResourceManager.GetString("RenameGroupPrompt", _culture) ?? "RenameGroupPrompt"; }
        }

        public static string ConfirmDeleteGroupTitle {
            get { return ResourceManager.GetString("ConfirmDeleteGroupTitle", _culture) ?? "ConfirmDeleteGroupTitle"; }
        }

        public static string ConfirmDeleteGroupMsg {
            get { return ResourceManager.GetString("ConfirmDeleteGroupMsg", _culture) ?? "ConfirmDeleteGroupMsg"; }
        }

        public static string StatusGroupRenamed {
            get { return ResourceManager.GetString("StatusGroupRenamed", _culture) ?? "StatusGroupRenamed"; }
        }

        public static string StatusGroupDeleted {
            get { return ResourceManager.GetString("StatusGroupDeleted", _culture) ?? "StatusGroupDeleted"; }
        }

        public static string ConfirmDeleteGroupChoiceMsg {
            get { return ResourceManager.GetString("ConfirmDeleteGroupChoiceMsg", _culture) ?? "ConfirmDeleteGroupChoiceMsg"; }
        }

        public static string UngroupKeepAssets {
            get { return ResourceManager.GetString("UngroupKeepAssets", _culture) ?? "UngroupKeepAssets"; }
        }

        public static string DeleteGroupAndAssets {
            get { return ResourceManager.GetString("DeleteGroupAndAssets", _culture) ?? "DeleteGroupAndAssets"; }
        }

        public static string ConfirmDeleteMovGroupTitle {
            get { return ResourceManager.GetString("ConfirmDeleteMovGroupTitle", _culture) ?? "ConfirmDeleteMovGroupTitle"; }
        }

        public static string ConfirmDeleteMovGroupMsg {
            get { return ResourceManager.GetString("ConfirmDeleteMovGroupMsg", _culture) ?? "ConfirmDeleteMovGroupMsg"; }
        }

        public static string StatusMovGroupDeleted {
            get { return ResourceManager.GetString("StatusMovGroupDeleted", _culture) ?? "StatusMovGroupDeleted"; }
        }

        public static string StatusCoverSet {
            get { return ResourceManager.GetString("StatusCoverSet", _culture) ?? "StatusCoverSet"; }
        }

        public static string StatusGroupMovFramesSkipped {
            get { return ResourceManager.GetString("StatusGroupMovFramesSkipped", _culture) ?? "StatusGroupMovFramesSkipped"; }
        }

        public static string StatusExtractingMovFrames {
            get { return ResourceManager.GetString("StatusExtractingMovFrames", _culture) ?? "StatusExtractingMovFrames"; }
        }

        public static string StatusGroupMovSealed {
            get { return ResourceManager.GetString("StatusGroupMovSealed", _culture) ?? "StatusGroupMovSealed"; }
        }

        public static string StatusDeletedFromApp {
            get { return ResourceManager.GetString("StatusDeletedFromApp", _culture) ?? "StatusDeletedFromApp"; }
        }

        public static string StatusDeletedFromDisk {
            get { return ResourceManager.GetString("StatusDeletedFromDisk", _culture) ?? "StatusDeletedFromDisk"; }
        }

        public static string StatusRemovedAssetsFromLibrary {
            get { return ResourceManager.GetString("StatusRemovedAssetsFromLibrary", _culture) ?? "StatusRemovedAssetsFromLibrary"; }
        }

        public static string Added {
            get { return ResourceManager.GetString("Added", _culture) ?? "Added"; }
        }

        public static string AllLinks {
            get { return ResourceManager.GetString("AllLinks", _culture) ?? "AllLinks"; }
        }

        public static string AlreadyHaveKey {
            get { return ResourceManager.GetString("AlreadyHaveKey", _culture) ?? "AlreadyHaveKey"; }
        }

        public static string AndAllTags {
            get { return ResourceManager.GetString("AndAllTags", _culture) ?? "AndAllTags"; }
        }

        public static string AppSubtitle {
            get { return ResourceManager.GetString("AppSubtitle", _culture) ?? "AppSubtitle"; }
        }

        public static string AppTitle {
            get { return ResourceManager.GetString("AppTitle", _culture) ?? "AppTitle"; }
        }

        public static string Assets {
            get { return ResourceManager.GetString("Assets", _culture) ?? "Assets"; }
        }

        public static string Assign {
            get { return ResourceManager.GetString("Assign", _culture) ?? "Assign"; }
        }

        public static string AssignToCollection {
            get { return ResourceManager.GetString("AssignToCollection", _culture) ?? "AssignToCollection"; }
        }

        public static string AutoImportNewFiles {
            get { return ResourceManager.GetString("AutoImportNewFiles", _culture) ?? "AutoImportNewFiles"; }
        }

        public static string BlendMode {
            get { return ResourceManager.GetString("BlendMode", _culture) ?? "BlendMode"; }
        }

        public static string Cancel {
            get { return ResourceManager.GetString("Cancel", _culture) ?? "Cancel"; }
        }

        public static string Category {
            get { return ResourceManager.GetString("Category", _culture) ?? "Category"; }
        }

        public static string CheckForUpdates {
            get { return ResourceManager.GetString("CheckForUpdates", _culture) ?? "CheckForUpdates"; }
        }

        public static string CheckForUpdatesTitle {
            get { return ResourceManager.GetString("CheckForUpdatesTitle", _culture) ?? "CheckForUpdatesTitle"; }
        }

        public static string Clear {
            get { return ResourceManager.GetString("Clear", _culture) ?? "Clear"; }
        }

        public static string ClipAIModel {
            get { return ResourceManager.GetString("ClipAIModel", _culture) ?? "ClipAIModel"; }
        }

        public static string ClipDescription {
            get { return ResourceManager.GetString("ClipDescription", _culture) ?? "ClipDescription"; }
        }

        public static string Close {
            get { return ResourceManager.GetString("Close", _culture) ?? "Close"; }
        }

        public static string Color {
            get { return ResourceManager.GetString("Color", _culture) ?? "Color"; }
        }

        public static string ColorBurn {
            get { return ResourceManager.GetString("ColorBurn", _culture) ?? "ColorBurn"; }
        }

        public static string ColorDodge {
            get { return ResourceManager.GetString("ColorDodge", _culture) ?? "ColorDodge"; }
        }

        public static string ConfirmDeactivation {
            get { return ResourceManager.GetString("ConfirmDeactivation", _culture) ?? "ConfirmDeactivation"; }
        }

        public static string ConfirmDeactivationMsg {
            get { return ResourceManager.GetString("ConfirmDeactivationMsg", _culture) ?? "ConfirmDeactivationMsg"; }
        }

        public static string Copy {
            get { return ResourceManager.GetString("Copy", _culture) ?? "Copy"; }
        }

        public static string CopyFilePath {
            get { return ResourceManager.GetString("CopyFilePath", _culture) ?? "CopyFilePath"; }
        }

        public static string CrashMsg {
            get { return ResourceManager.GetString("CrashMsg", _culture) ?? "CrashMsg"; }
        }

        public static string Create {
            get { return ResourceManager.GetString("Create", _culture) ?? "Create"; }
        }

        public static string CreateLibrary {
            get { return ResourceManager.GetString("CreateLibrary", _culture) ?? "CreateLibrary"; }
        }

        public static string CreateTag {
            get { return ResourceManager.GetString("CreateTag", _culture) ?? "CreateTag"; }
        }

        public static string Darken {
            get { return ResourceManager.GetString("Darken", _culture) ?? "Darken"; }
        }

        public static string Deactivate {
            get { return ResourceManager.GetString("Deactivate", _culture) ?? "Deactivate"; }
        }

        public static string Delete {
            get { return ResourceManager.GetString("Delete", _culture) ?? "Delete"; }
        }

        public static string DeleteFromDisk {
            get { return ResourceManager.GetString("DeleteFromDisk", _culture) ?? "DeleteFromDisk"; }
        }

        public static string DeleteUnchecked {
            get { return ResourceManager.GetString("DeleteUnchecked", _culture) ?? "DeleteUnchecked"; }
        }

        public static string Dimensions {
            get { return ResourceManager.GetString("Dimensions", _culture) ?? "Dimensions"; }
        }

        public static string DontAskAgain {
            get { return ResourceManager.GetString("DontAskAgain", _culture) ?? "DontAskAgain"; }
        }

        public static string Download {
            get { return ResourceManager.GetString("Download", _culture) ?? "Download"; }
        }

        public static string DownloadAIModels {
            get { return ResourceManager.GetString("DownloadAIModels", _culture) ?? "DownloadAIModels"; }
        }

        public static string DownloadFfmpegMenu {
            get { return ResourceManager.GetString("DownloadFfmpegMenu", _culture) ?? "DownloadFfmpegMenu"; }
        }

        public static string ExtensionPairingTitle {
            get { return ResourceManager.GetString("ExtensionPairingTitle", _culture) ?? "ExtensionPairingTitle"; }
        }

        public static string ExtensionPairingHeading {
            get { return ResourceManager.GetString("ExtensionPairingHeading", _culture) ?? "ExtensionPairingHeading"; }
        }

        public static string ExtensionPairingBody {
            get { return ResourceManager.GetString("ExtensionPairingBody", _culture) ?? "ExtensionPairingBody"; }
        }

        public static string ExtensionPairingCountdown {
            get { return ResourceManager.GetString("ExtensionPairingCountdown", _culture) ?? "ExtensionPairingCountdown"; }
        }

        public static string Allow {
            get { return ResourceManager.GetString("Allow", _culture) ?? "Allow"; }
        }

        public static string Deny {
            get { return ResourceManager.GetString("Deny", _culture) ?? "Deny"; }
        }

        public static string StatusExtensionSaved {
            get { return ResourceManager.GetString("StatusExtensionSaved", _culture) ?? "StatusExtensionSaved"; }
        }

        public static string ExtensionSaveFolderMenu {
            get { return ResourceManager.GetString("ExtensionSaveFolderMenu", _culture) ?? "ExtensionSaveFolderMenu"; }
        }

        public static string ExtensionSaveFolderPrompt {
            get { return ResourceManager.GetString("ExtensionSaveFolderPrompt", _culture) ?? "ExtensionSaveFolderPrompt"; }
        }

        public static string ExtensionInstallMenu {
            get { return ResourceManager.GetString("ExtensionInstallMenu", _culture) ?? "ExtensionInstallMenu"; }
        }

        public static string PinterestSubmenu {
            get { return ResourceManager.GetString("PinterestSubmenu", _culture) ?? "PinterestSubmenu"; }
        }

        public static string AiModelSubmenu {
            get { return ResourceManager.GetString("AiModelSubmenu", _culture) ?? "AiModelSubmenu"; }
        }

        public static string ApproveAiTagsMenu {
            get { return ResourceManager.GetString("ApproveAiTagsMenu", _culture) ?? "ApproveAiTagsMenu"; }
        }

        public static string ApproveTagTooltip {
            get { return ResourceManager.GetString("ApproveTagTooltip", _culture) ?? "ApproveTagTooltip"; }
        }

        public static string StatusTagApproved {
            get { return ResourceManager.GetString("StatusTagApproved", _culture) ?? "StatusTagApproved"; }
        }

        public static string StatusAiTagsApproved {
            get { return ResourceManager.GetString("StatusAiTagsApproved", _culture) ?? "StatusAiTagsApproved"; }
        }

        public static string ClipModelFastLabel {
            get { return ResourceManager.GetString("ClipModelFastLabel", _culture) ?? "ClipModelFastLabel"; }
        }

        public static string ClipModelAccurateLabel {
            get { return ResourceManager.GetString("ClipModelAccurateLabel", _culture) ?? "ClipModelAccurateLabel"; }
        }

        public static string StatusClipModelSwitched {
            get { return ResourceManager.GetString("StatusClipModelSwitched", _culture) ?? "StatusClipModelSwitched"; }
        }

        public static string StatusClipModelNeedsDownload {
            get { return ResourceManager.GetString("StatusClipModelNeedsDownload", _culture) ?? "StatusClipModelNeedsDownload"; }
        }

        public static string ExtensionInstallTitle {
            get { return ResourceManager.GetString("ExtensionInstallTitle", _culture) ?? "ExtensionInstallTitle"; }
        }

        public static string ExtensionInstallHeading {
            get { return ResourceManager.GetString("ExtensionInstallHeading", _culture) ?? "ExtensionInstallHeading"; }
        }

        public static string ExtensionInstallSubtitle {
            get { return ResourceManager.GetString("ExtensionInstallSubtitle", _culture) ?? "ExtensionInstallSubtitle"; }
        }

        public static string ExtensionInstallStep1 {
            get { return ResourceManager.GetString("ExtensionInstallStep1", _culture) ?? "ExtensionInstallStep1"; }
        }

        public static string ExtensionInstallStep2 {
            get { return ResourceManager.GetString("ExtensionInstallStep2", _culture) ?? "ExtensionInstallStep2"; }
        }

        public static string ExtensionInstallStep3 {
            get { return ResourceManager.GetString("ExtensionInstallStep3", _culture) ?? "ExtensionInstallStep3"; }
        }

        public static string ExtensionInstallOpenFolder {
            get { return ResourceManager.GetString("ExtensionInstallOpenFolder", _culture) ?? "ExtensionInstallOpenFolder"; }
        }

        public static string ExtensionInstallCopyPath {
            get { return ResourceManager.GetString("ExtensionInstallCopyPath", _culture) ?? "ExtensionInstallCopyPath"; }
        }

        public static string ExtensionInstallMissing {
            get { return ResourceManager.GetString("ExtensionInstallMissing", _culture) ?? "ExtensionInstallMissing"; }
        }

        public static string DownloadAIModelsMsg {
            get { return ResourceManager.GetString("DownloadAIModelsMsg", _culture) ?? "DownloadAIModelsMsg"; }
        }

        public static string DownloadAIModelsQuestion {
            get { return ResourceManager.GetString("DownloadAIModelsQuestion", _culture) ?? "DownloadAIModelsQuestion"; }
        }

        public static string Downloading {
            get { return ResourceManager.GetString("Downloading", _culture) ?? "Downloading"; }
        }

        public static string DuplicateAssets {
            get { return ResourceManager.GetString("DuplicateAssets", _culture) ?? "DuplicateAssets"; }
        }

        public static string EnterLicenseKey {
            get { return ResourceManager.GetString("EnterLicenseKey", _culture) ?? "EnterLicenseKey"; }
        }

        public static string ExistingCollections {
            get { return ResourceManager.GetString("ExistingCollections", _culture) ?? "ExistingCollections"; }
        }

        public static string FileName {
            get { return ResourceManager.GetString("FileName", _culture) ?? "FileName"; }
        }

        public static string FindDuplicates {
            get { return ResourceManager.GetString("FindDuplicates", _culture) ?? "FindDuplicates"; }
        }

        public static string GetALicense {
            get { return ResourceManager.GetString("GetALicense", _culture) ?? "GetALicense"; }
        }

        public static string HardLight {
            get { return ResourceManager.GetString("HardLight", _culture) ?? "HardLight"; }
        }

        public static string Hex {
            get { return ResourceManager.GetString("Hex", _culture) ?? "Hex"; }
        }

        public static string Hue {
            get { return ResourceManager.GetString("Hue", _culture) ?? "Hue"; }
        }

        public static string KeepThisAsset {
            get { return ResourceManager.GetString("KeepThisAsset", _culture) ?? "KeepThisAsset"; }
        }

        public static string LanguageEN {
            get { return ResourceManager.GetString("LanguageEN", _culture) ?? "LanguageEN"; }
        }

        public static string LibraryManager {
            get { return ResourceManager.GetString("LibraryManager", _culture) ?? "Library Manager"; }
        }

        public static string ManageLibraries {
            get { return ResourceManager.GetString("ManageLibraries", _culture) ?? "Manage Libraries"; }
        }

        public static string SearchLibraries {
            get { return ResourceManager.GetString("SearchLibraries", _culture) ?? "Search libraries..."; }
        }

        public static string LibraryName {
            get { return ResourceManager.GetString("LibraryName", _culture) ?? "Library Name"; }
        }

        public static string Description {
            get { return ResourceManager.GetString("Description", _culture) ?? "Description"; }
        }

        public static string EditDescription {
            get { return ResourceManager.GetString("EditDescription", _culture) ?? "Edit Description"; }
        }

        public static string Created {
            get { return ResourceManager.GetString("Created", _culture) ?? "Created"; }
        }

        public static string WhatsNewTitle {
            get { return ResourceManager.GetString("WhatsNewTitle", _culture) ?? "What's New"; }
        }

        public static string ThumbnailBackground {
            get { return ResourceManager.GetString("ThumbnailBackground", _culture) ?? "Thumbnail Background"; }
        }

        public static string PsSubmenu {
            get { return ResourceManager.GetString("PsSubmenu", _culture) ?? "Photoshop"; }
        }

        public static string AiSubmenu {
            get { return ResourceManager.GetString("AiSubmenu", _culture) ?? "AI"; }
        }

        public static string SmartObjectMode {
            get { return ResourceManager.GetString("SmartObjectMode", _culture) ?? "Smart Object mode"; }
        }

        public static string SmartObjectEmbedded {
            get { return ResourceManager.GetString("SmartObjectEmbedded", _culture) ?? "Embedded (recommended)"; }
        }

        public static string SmartObjectLinked {
            get { return ResourceManager.GetString("SmartObjectLinked", _culture) ?? "Linked"; }
        }

        public static string PsIntegrationHelp {
            get { return ResourceManager.GetString("PsIntegrationHelp", _culture) ?? "How to use Photoshop integration"; }
        }

        public static string Help {
            get { return ResourceManager.GetString("Help", _culture) ?? "Help"; }
        }

        public static string Changelog {
            get { return ResourceManager.GetString("Changelog", _culture) ?? "Changelog"; }
        }

        public static string RenameTag {
            get { return ResourceManager.GetString("RenameTag", _culture) ?? "Rename Tag"; }
        }

        public static string RenameLibrary {
            get { return ResourceManager.GetString("RenameLibrary", _culture) ?? "Rename Library"; }
        }

        public static string NewNamePrompt {
            get { return ResourceManager.GetString("NewNamePrompt", _culture) ?? "New name:"; }
        }

        public static string NamePrompt {
            get { return ResourceManager.GetString("NamePrompt", _culture) ?? "Name:"; }
        }

        public static string DescriptionPrompt {
            get { return ResourceManager.GetString("DescriptionPrompt", _culture) ?? "Description:"; }
        }

        public static string ChangeCategoryTitle {
            get { return ResourceManager.GetString("ChangeCategoryTitle", _culture) ?? "Change Category"; }
        }

        public static string SelectCategoryPrompt {
            get { return ResourceManager.GetString("SelectCategoryPrompt", _culture) ?? "Select category:"; }
        }

        public static string MergeTagsTitle {
            get { return ResourceManager.GetString("MergeTagsTitle", _culture) ?? "Merge Tags"; }
        }

        public static string MergeLibrariesTitle {
            get { return ResourceManager.GetString("MergeLibrariesTitle", _culture) ?? "Merge Libraries"; }
        }

        public static string MergeTagsPrompt {
            get { return ResourceManager.GetString("MergeTagsPrompt", _culture) ?? "Merge {0} tags into which one?"; }
        }

        public static string MergeLibrariesPrompt {
            get { return ResourceManager.GetString("MergeLibrariesPrompt", _culture) ?? "Merge {0} libraries into which one?"; }
        }

        public static string ConfirmDeleteTitle {
            get { return ResourceManager.GetString("ConfirmDeleteTitle", _culture) ?? "Confirm Delete"; }
        }

        public static string ConfirmMergeTitle {
            get { return ResourceManager.GetString("ConfirmMergeTitle", _culture) ?? "Confirm Merge"; }
        }

        public static string ConfirmMergeTagsBody {
            get { return ResourceManager.GetString("ConfirmMergeTagsBody", _culture) ?? ""; }
        }

        public static string ConfirmMergeLibrariesBody {
            get { return ResourceManager.GetString("ConfirmMergeLibrariesBody", _culture) ?? ""; }
        }

        public static string ConfirmDeleteTagsBody {
            get { return ResourceManager.GetString("ConfirmDeleteTagsBody", _culture) ?? ""; }
        }

        public static string ConfirmDeleteLibrariesBody {
            get { return ResourceManager.GetString("ConfirmDeleteLibrariesBody", _culture) ?? ""; }
        }

        public static string TagsCountMany {
            get { return ResourceManager.GetString("TagsCountMany", _culture) ?? "{0} tags"; }
        }

        public static string LibrariesCountMany {
            get { return ResourceManager.GetString("LibrariesCountMany", _culture) ?? "{0} libraries"; }
        }

        public static string CreateLibraryTitle {
            get { return ResourceManager.GetString("CreateLibraryTitle", _culture) ?? "Create Library"; }
        }

        public static string EditDescriptionTitle {
            get { return ResourceManager.GetString("EditDescriptionTitle", _culture) ?? "Edit Description"; }
        }

        public static string WhatsNewSubtitle {
            get { return ResourceManager.GetString("WhatsNewSubtitle", _culture) ?? "Here's what changed in this release:"; }
        }

        public static string LanguageRU {
            get { return ResourceManager.GetString("LanguageRU", _culture) ?? "LanguageRU"; }
        }

        public static string Later {
            get { return ResourceManager.GetString("Later", _culture) ?? "Later"; }
        }

        public static string Libraries {
            get { return ResourceManager.GetString("Libraries", _culture) ?? "Libraries"; }
        }

        public static string Lighten {
            get { return ResourceManager.GetString("Lighten", _culture) ?? "Lighten"; }
        }

        public static string ManageFolders {
            get { return ResourceManager.GetString("ManageFolders", _culture) ?? "ManageFolders"; }
        }

        public static string ManageTags {
            get { return ResourceManager.GetString("ManageTags", _culture) ?? "ManageTags"; }
        }

        public static string Match {
            get { return ResourceManager.GetString("Match", _culture) ?? "Match"; }
        }

        public static string Max {
            get { return ResourceManager.GetString("Max", _culture) ?? "Max"; }
        }

        public static string Maximize {
            get { return ResourceManager.GetString("Maximize", _culture) ?? "Maximize"; }
        }

        public static string Merge {
            get { return ResourceManager.GetString("Merge", _culture) ?? "Merge"; }
        }

        public static string Min {
            get { return ResourceManager.GetString("Min", _culture) ?? "Min"; }
        }

        public static string Minimize {
            get { return ResourceManager.GetString("Minimize", _culture) ?? "Minimize"; }
        }

        public static string ModelDownloadNote {
            get { return ResourceManager.GetString("ModelDownloadNote", _culture) ?? "ModelDownloadNote"; }
        }

        public static string Multiply {
            get { return ResourceManager.GetString("Multiply", _culture) ?? "Multiply"; }
        }

        public static string NewVersionAvailable {
            get { return ResourceManager.GetString("NewVersionAvailable", _culture) ?? "NewVersionAvailable"; }
        }

        public static string No {
            get { return ResourceManager.GetString("No", _culture) ?? "No"; }
        }

        public static string Normal {
            get { return ResourceManager.GetString("Normal", _culture) ?? "Normal"; }
        }

        public static string Notes {
            get { return ResourceManager.GetString("Notes", _culture) ?? "Notes"; }
        }

        public static string OK {
            get { return ResourceManager.GetString("OK", _culture) ?? "OK"; }
        }

        public static string OpenFileLocation {
            get { return ResourceManager.GetString("OpenFileLocation", _culture) ?? "OpenFileLocation"; }
        }

        public static string OrAnyTag {
            get { return ResourceManager.GetString("OrAnyTag", _culture) ?? "OrAnyTag"; }
        }

        public static string OrCreateNew {
            get { return ResourceManager.GetString("OrCreateNew", _culture) ?? "OrCreateNew"; }
        }

        public static string Overlay {
            get { return ResourceManager.GetString("Overlay", _culture) ?? "Overlay"; }
        }

        public static string Path {
            get { return ResourceManager.GetString("Path", _culture) ?? "Path"; }
        }

        public static string PhotoshopConnection {
            get { return ResourceManager.GetString("PhotoshopConnection", _culture) ?? "PhotoshopConnection"; }
        }

        public static string PickColor {
            get { return ResourceManager.GetString("PickColor", _culture) ?? "PickColor"; }
        }

        public static string PickDots {
            get { return ResourceManager.GetString("PickDots", _culture) ?? "PickDots"; }
        }

        public static string PlaceInPhotoshop {
            get { return ResourceManager.GetString("PlaceInPhotoshop", _culture) ?? "PlaceInPhotoshop"; }
        }

        public static string Pro {
            get { return ResourceManager.GetString("Pro", _culture) ?? "Pro"; }
        }

        public static string Properties {
            get { return ResourceManager.GetString("Properties", _culture) ?? "Properties"; }
        }

        public static string PsIntegration {
            get { return ResourceManager.GetString("PsIntegration", _culture) ?? "PsIntegration"; }
        }

        public static string PsIntegrationMsg {
            get { return ResourceManager.GetString("PsIntegrationMsg", _culture) ?? "PsIntegrationMsg"; }
        }

        public static string PsNotFound {
            get { return ResourceManager.GetString("PsNotFound", _culture) ?? "PsNotFound"; }
        }

        public static string PsNotFoundMsg {
            get { return ResourceManager.GetString("PsNotFoundMsg", _culture) ?? "PsNotFoundMsg"; }
        }

        public static string Rating {
            get { return ResourceManager.GetString("Rating", _culture) ?? "Rating"; }
        }

        public static string ReadyToDownload {
            get { return ResourceManager.GetString("ReadyToDownload", _culture) ?? "ReadyToDownload"; }
        }

        public static string Recolor {
            get { return ResourceManager.GetString("Recolor", _culture) ?? "Recolor"; }
        }

        public static string RefreshThumbnails {
            get { return ResourceManager.GetString("RefreshThumbnails", _culture) ?? "RefreshThumbnails"; }
        }

        public static string Remove {
            get { return ResourceManager.GetString("Remove", _culture) ?? "Remove"; }
        }

        public static string Rename {
            get { return ResourceManager.GetString("Rename", _culture) ?? "Rename"; }
        }

        public static string Rescan {
            get { return ResourceManager.GetString("Rescan", _culture) ?? "Rescan"; }
        }

        public static string RescanFolders {
            get { return ResourceManager.GetString("RescanFolders", _culture) ?? "RescanFolders"; }
        }

        public static string RetagAllAssets {
            get { return ResourceManager.GetString("RetagAllAssets", _culture) ?? "RetagAllAssets"; }
        }

        public static string RetagSelected {
            get { return ResourceManager.GetString("RetagSelected", _culture) ?? "RetagSelected"; }
        }

        public static string Save {
            get { return ResourceManager.GetString("Save", _culture) ?? "Save"; }
        }

        public static string Screen {
            get { return ResourceManager.GetString("Screen", _culture) ?? "Screen"; }
        }

        public static string SearchTags {
            get { return ResourceManager.GetString("SearchTags", _culture) ?? "SearchTags"; }
        }

        public static string SelectAColor {
            get { return ResourceManager.GetString("SelectAColor", _culture) ?? "SelectAColor"; }
        }

        public static string SelectAssetHint {
            get { return ResourceManager.GetString("SelectAssetHint", _culture) ?? "SelectAssetHint"; }
        }

        public static string SelectColor {
            get { return ResourceManager.GetString("SelectColor", _culture) ?? "SelectColor"; }
        }

        public static string SendToPhotoshop {
            get { return ResourceManager.GetString("SendToPhotoshop", _culture) ?? "SendToPhotoshop"; }
        }

        public static string SetBlendMode {
            get { return ResourceManager.GetString("SetBlendMode", _culture) ?? "SetBlendMode"; }
        }

        public static string Size {
            get { return ResourceManager.GetString("Size", _culture) ?? "Size"; }
        }

        public static string Skip {
            get { return ResourceManager.GetString("Skip", _culture) ?? "Skip"; }
        }

        public static string SkipThisVersion {
            get { return ResourceManager.GetString("SkipThisVersion", _culture) ?? "SkipThisVersion"; }
        }

        public static string SoftLight {
            get { return ResourceManager.GetString("SoftLight", _culture) ?? "SoftLight"; }
        }

        public static string SomethingWentWrong {
            get { return ResourceManager.GetString("SomethingWentWrong", _culture) ?? "SomethingWentWrong"; }
        }

        public static string Source {
            get { return ResourceManager.GetString("Source", _culture) ?? "Source"; }
        }

        public static string StatusAddedToLibrary {
            get { return ResourceManager.GetString("StatusAddedToLibrary", _culture) ?? "StatusAddedToLibrary"; }
        }

        public static string StatusAssets {
            get { return ResourceManager.GetString("StatusAssets", _culture) ?? "StatusAssets"; }
        }

        public static string StatusAssetsRemaining {
            get { return ResourceManager.GetString("StatusAssetsRemaining", _culture) ?? "StatusAssetsRemaining"; }
        }

        public static string StatusLicenseRevoked {
            get { return ResourceManager.GetString("StatusLicenseRevoked", _culture) ?? "StatusLicenseRevoked"; }
        }

        public static string StatusAssignedColors {
            get { return ResourceManager.GetString("StatusAssignedColors", _culture) ?? "StatusAssignedColors"; }
        }

        public static string StatusAssignedToCollections {
            get { return ResourceManager.GetString("StatusAssignedToCollections", _culture) ?? "StatusAssignedToCollections"; }
        }

        public static string StatusBlendModeSet {
            get { return ResourceManager.GetString("StatusBlendModeSet", _culture) ?? "StatusBlendModeSet"; }
        }

        public static string StatusCheckingUpdates {
            get { return ResourceManager.GetString("StatusCheckingUpdates", _culture) ?? "StatusCheckingUpdates"; }
        }

        public static string StatusDeletedDuplicates {
            get { return ResourceManager.GetString("StatusDeletedDuplicates", _culture) ?? "StatusDeletedDuplicates"; }
        }

        public static string StatusDeletingDuplicates {
            get { return ResourceManager.GetString("StatusDeletingDuplicates", _culture) ?? "StatusDeletingDuplicates"; }
        }

        public static string StatusFailedPlace {
            get { return ResourceManager.GetString("StatusFailedPlace", _culture) ?? "StatusFailedPlace"; }
        }

        public static string StatusFileNotFound {
            get { return ResourceManager.GetString("StatusFileNotFound", _culture) ?? "StatusFileNotFound"; }
        }

        public static string StatusHashingAssets {
            get { return ResourceManager.GetString("StatusHashingAssets", _culture) ?? "StatusHashingAssets"; }
        }

        public static string StatusImported {
            get { return ResourceManager.GetString("StatusImported", _culture) ?? "StatusImported"; }
        }

        public static string StatusImporting {
            get { return ResourceManager.GetString("StatusImporting", _culture) ?? "StatusImporting"; }
        }

        public static string StatusLibraryCreated {
            get { return ResourceManager.GetString("StatusLibraryCreated", _culture) ?? "StatusLibraryCreated"; }
        }

        public static string StatusLicenseActivated {
            get { return ResourceManager.GetString("StatusLicenseActivated", _culture) ?? "StatusLicenseActivated"; }
        }

        public static string StatusLicenseDeactivated {
            get { return ResourceManager.GetString("StatusLicenseDeactivated", _culture) ?? "StatusLicenseDeactivated"; }
        }

        public static string StatusLoadingLibrary {
            get { return ResourceManager.GetString("StatusLoadingLibrary", _culture) ?? "StatusLoadingLibrary"; }
        }

        public static string StatusModelsDownloaded {
            get { return ResourceManager.GetString("StatusModelsDownloaded", _culture) ?? "StatusModelsDownloaded"; }
        }

        public static string StatusNoAssets {
            get { return ResourceManager.GetString("StatusNoAssets", _culture) ?? "StatusNoAssets"; }
        }

        public static string StatusNoDuplicates {
            get { return ResourceManager.GetString("StatusNoDuplicates", _culture) ?? "StatusNoDuplicates"; }
        }

        public static string StatusNoSelected {
            get { return ResourceManager.GetString("StatusNoSelected", _culture) ?? "StatusNoSelected"; }
        }

        public static string StatusNoWatchedFolders {
            get { return ResourceManager.GetString("StatusNoWatchedFolders", _culture) ?? "StatusNoWatchedFolders"; }
        }

        public static string StatusPathCopied {
            get { return ResourceManager.GetString("StatusPathCopied", _culture) ?? "StatusPathCopied"; }
        }

        public static string StatusPlaced {
            get { return ResourceManager.GetString("StatusPlaced", _culture) ?? "StatusPlaced"; }
        }

        public static string StatusPlacedMultiple {
            get { return ResourceManager.GetString("StatusPlacedMultiple", _culture) ?? "StatusPlacedMultiple"; }
        }

        public static string StatusPsConnected {
            get { return ResourceManager.GetString("StatusPsConnected", _culture) ?? "StatusPsConnected"; }
        }

        public static string StatusPsDisconnected {
            get { return ResourceManager.GetString("StatusPsDisconnected", _culture) ?? "StatusPsDisconnected"; }
        }

        public static string StatusQueued {
            get { return ResourceManager.GetString("StatusQueued", _culture) ?? "StatusQueued"; }
        }

        public static string StatusReady {
            get { return ResourceManager.GetString("StatusReady", _culture) ?? "StatusReady"; }
        }

        public static string StatusRegenerated {
            get { return ResourceManager.GetString("StatusRegenerated", _culture) ?? "StatusRegenerated"; }
        }

        public static string StatusRegenerating {
            get { return ResourceManager.GetString("StatusRegenerating", _culture) ?? "StatusRegenerating"; }
        }

        public static string StatusRemovedFromLibrary {
            get { return ResourceManager.GetString("StatusRemovedFromLibrary", _culture) ?? "StatusRemovedFromLibrary"; }
        }

        public static string StatusRescanComplete {
            get { return ResourceManager.GetString("StatusRescanComplete", _culture) ?? "StatusRescanComplete"; }
        }

        public static string StatusRescanUpToDate {
            get { return ResourceManager.GetString("StatusRescanUpToDate", _culture) ?? "StatusRescanUpToDate"; }
        }

        public static string StatusSaved {
            get { return ResourceManager.GetString("StatusSaved", _culture) ?? "StatusSaved"; }
        }

        public static string StatusScanning {
            get { return ResourceManager.GetString("StatusScanning", _culture) ?? "StatusScanning"; }
        }

        public static string StatusScanningDuplicates {
            get { return ResourceManager.GetString("StatusScanningDuplicates", _culture) ?? "StatusScanningDuplicates"; }
        }

        public static string StatusSelected {
            get { return ResourceManager.GetString("StatusSelected", _culture) ?? "StatusSelected"; }
        }

        public static string StatusTaggingProgress {
            get { return ResourceManager.GetString("StatusTaggingProgress", _culture) ?? "StatusTaggingProgress"; }
        }

        public static string StatusTagsUpdated {
            get { return ResourceManager.GetString("StatusTagsUpdated", _culture) ?? "StatusTagsUpdated"; }
        }

        public static string StatusTrialLimitReached {
            get { return ResourceManager.GetString("StatusTrialLimitReached", _culture) ?? "StatusTrialLimitReached"; }
        }

        public static string StatusUpToDate {
            get { return ResourceManager.GetString("StatusUpToDate", _culture) ?? "StatusUpToDate"; }
        }

        public static string StatusUpdateFailed {
            get { return ResourceManager.GetString("StatusUpdateFailed", _culture) ?? "StatusUpdateFailed"; }
        }

        public static string TagManager {
            get { return ResourceManager.GetString("TagManager", _culture) ?? "TagManager"; }
        }

        public static string TagName {
            get { return ResourceManager.GetString("TagName", _culture) ?? "TagName"; }
        }

        public static string Tags {
            get { return ResourceManager.GetString("Tags", _culture) ?? "Tags"; }
        }

        public static string Tools {
            get { return ResourceManager.GetString("Tools", _culture) ?? "Tools"; }
        }

        public static string Trial {
            get { return ResourceManager.GetString("Trial", _culture) ?? "Trial"; }
        }

        public static string Type {
            get { return ResourceManager.GetString("Type", _culture) ?? "Type"; }
        }

        public static string UpToDateMsg {
            get { return ResourceManager.GetString("UpToDateMsg", _culture) ?? "UpToDateMsg"; }
        }

        public static string UpdateAvailable {
            get { return ResourceManager.GetString("UpdateAvailable", _culture) ?? "UpdateAvailable"; }
        }

        public static string UpdateError {
            get { return ResourceManager.GetString("UpdateError", _culture) ?? "UpdateError"; }
        }

        public static string UpdateErrorMsg {
            get { return ResourceManager.GetString("UpdateErrorMsg", _culture) ?? "UpdateErrorMsg"; }
        }

        public static string UpdateNow {
            get { return ResourceManager.GetString("UpdateNow", _culture) ?? "UpdateNow"; }
        }

        public static string UpgradeDescription {
            get { return ResourceManager.GetString("UpgradeDescription", _culture) ?? "UpgradeDescription"; }
        }

        public static string UpgradeRequired {
            get { return ResourceManager.GetString("UpgradeRequired", _culture) ?? "UpgradeRequired"; }
        }

        public static string UpgradeToPro {
            get { return ResourceManager.GetString("UpgradeToPro", _culture) ?? "UpgradeToPro"; }
        }

        public static string Version {
            get { return ResourceManager.GetString("Version", _culture) ?? "Version"; }
        }

        public static string WatchedFolders {
            get { return ResourceManager.GetString("WatchedFolders", _culture) ?? "WatchedFolders"; }
        }

        public static string Website {
            get { return ResourceManager.GetString("Website", _culture) ?? "Website"; }
        }

        public static string Yes {
            get { return ResourceManager.GetString("Yes", _culture) ?? "Yes"; }
        }

        public static string YourMachineFingerprint {
            get { return ResourceManager.GetString("YourMachineFingerprint", _culture) ?? "YourMachineFingerprint"; }
        }

        public static string HelpTour {
            get { return ResourceManager.GetString("HelpTour", _culture) ?? "HelpTour"; }
        }

        public static string HelpTourStepNofM {
            get { return ResourceManager.GetString("HelpTourStepNofM", _culture) ?? "HelpTourStepNofM"; }
        }

        public static string HelpTourNext {
            get { return ResourceManager.GetString("HelpTourNext", _culture) ?? "HelpTourNext"; }
        }

        public static string HelpTourPrev {
            get { return ResourceManager.GetString("HelpTourPrev", _culture) ?? "HelpTourPrev"; }
        }

        public static string HelpTourFinish {
            get { return ResourceManager.GetString("HelpTourFinish", _culture) ?? "HelpTourFinish"; }
        }

        public static string HelpTourSkip {
            get { return ResourceManager.GetString("HelpTourSkip", _culture) ?? "HelpTourSkip"; }
        }

        public static string HelpTourSearchTitle {
            get { return ResourceManager.GetString("HelpTourSearchTitle", _culture) ?? "HelpTourSearchTitle"; }
        }

        public static string HelpTourSearchDesc {
            get { return ResourceManager.GetString("HelpTourSearchDesc", _culture) ?? "HelpTourSearchDesc"; }
        }

        public static string HelpTourLibrariesTitle {
            get { return ResourceManager.GetString("HelpTourLibrariesTitle", _culture) ?? "HelpTourLibrariesTitle"; }
        }

        public static string HelpTourLibrariesDesc {
            get { return ResourceManager.GetString("HelpTourLibrariesDesc", _culture) ?? "HelpTourLibrariesDesc"; }
        }

        public static string HelpTourTagsTitle {
            get { return ResourceManager.GetString("HelpTourTagsTitle", _culture) ?? "HelpTourTagsTitle"; }
        }

        public static string HelpTourTagsDesc {
            get { return ResourceManager.GetString("HelpTourTagsDesc", _culture) ?? "HelpTourTagsDesc"; }
        }

        public static string HelpTourRatingTitle {
            get { return ResourceManager.GetString("HelpTourRatingTitle", _culture) ?? "HelpTourRatingTitle"; }
        }

        public static string HelpTourRatingDesc {
            get { return ResourceManager.GetString("HelpTourRatingDesc", _culture) ?? "HelpTourRatingDesc"; }
        }

        public static string HelpTourBlendModeTitle {
            get { return ResourceManager.GetString("HelpTourBlendModeTitle", _culture) ?? "HelpTourBlendModeTitle"; }
        }

        public static string HelpTourBlendModeDesc {
            get { return ResourceManager.GetString("HelpTourBlendModeDesc", _culture) ?? "HelpTourBlendModeDesc"; }
        }

        public static string HelpTourGridTitle {
            get { return ResourceManager.GetString("HelpTourGridTitle", _culture) ?? "HelpTourGridTitle"; }
        }

        public static string HelpTourGridDesc {
            get { return ResourceManager.GetString("HelpTourGridDesc", _culture) ?? "HelpTourGridDesc"; }
        }

        public static string HelpTourPropertiesTitle {
            get { return ResourceManager.GetString("HelpTourPropertiesTitle", _culture) ?? "HelpTourPropertiesTitle"; }
        }

        public static string HelpTourPropertiesDesc {
            get { return ResourceManager.GetString("HelpTourPropertiesDesc", _culture) ?? "HelpTourPropertiesDesc"; }
        }

        public static string HelpTourToolsTitle {
            get { return ResourceManager.GetString("HelpTourToolsTitle", _culture) ?? "HelpTourToolsTitle"; }
        }

        public static string HelpTourToolsDesc {
            get { return ResourceManager.GetString("HelpTourToolsDesc", _culture) ?? "HelpTourToolsDesc"; }
        }

        public static string HelpTourSizeTitle {
            get { return ResourceManager.GetString("HelpTourSizeTitle", _culture) ?? "HelpTourSizeTitle"; }
        }

        public static string HelpTourSizeDesc {
            get { return ResourceManager.GetString("HelpTourSizeDesc", _culture) ?? "HelpTourSizeDesc"; }
        }

        public static string HelpTourColorTitle {
            get { return ResourceManager.GetString("HelpTourColorTitle", _culture) ?? "HelpTourColorTitle"; }
        }

        public static string HelpTourColorDesc {
            get { return ResourceManager.GetString("HelpTourColorDesc", _culture) ?? "HelpTourColorDesc"; }
        }

        public static string HelpTourStatusTitle {
            get { return ResourceManager.GetString("HelpTourStatusTitle", _culture) ?? "HelpTourStatusTitle"; }
        }

        public static string HelpTourStatusDesc {
            get { return ResourceManager.GetString("HelpTourStatusDesc", _culture) ?? "HelpTourStatusDesc"; }
        }

        public static string Favorites {
            get { return ResourceManager.GetString("Favorites", _culture) ?? "Favorites"; }
        }

        public static string ToggleFavorite {
            get { return ResourceManager.GetString("ToggleFavorite", _culture) ?? "ToggleFavorite"; }
        }

        public static string ShowFavoritesOnly {
            get { return ResourceManager.GetString("ShowFavoritesOnly", _culture) ?? "ShowFavoritesOnly"; }
        }

        public static string Untagged {
            get { return ResourceManager.GetString("Untagged", _culture) ?? "Untagged"; }
        }

        public static string NoCollection {
            get { return ResourceManager.GetString("NoCollection", _culture) ?? "NoCollection"; }
        }

        public static string DeleteEmptyTags {
            get { return ResourceManager.GetString("DeleteEmptyTags", _culture) ?? "DeleteEmptyTags"; }
        }

        public static string DeleteEmptyTagsConfirm {
            get { return ResourceManager.GetString("DeleteEmptyTagsConfirm", _culture) ?? "DeleteEmptyTagsConfirm"; }
        }

        public static string AnalyticsDashboard {
            get { return ResourceManager.GetString("AnalyticsDashboard", _culture) ?? "AnalyticsDashboard"; }
        }

        public static string StatsAssets {
            get { return ResourceManager.GetString("StatsAssets", _culture) ?? "StatsAssets"; }
        }

        public static string StatsTags {
            get { return ResourceManager.GetString("StatsTags", _culture) ?? "StatsTags"; }
        }

        public static string StatsCollections {
            get { return ResourceManager.GetString("StatsCollections", _culture) ?? "StatsCollections"; }
        }

        public static string StatsFavorites {
            get { return ResourceManager.GetString("StatsFavorites", _culture) ?? "StatsFavorites"; }
        }

        public static string StatsTagged {
            get { return ResourceManager.GetString("StatsTagged", _culture) ?? "StatsTagged"; }
        }

        public static string StatsInCollection {
            get { return ResourceManager.GetString("StatsInCollection", _culture) ?? "StatsInCollection"; }
        }

        public static string StatsTimesPlaced {
            get { return ResourceManager.GetString("StatsTimesPlaced", _culture) ?? "StatsTimesPlaced"; }
        }

        public static string StatsTopTags {
            get { return ResourceManager.GetString("StatsTopTags", _culture) ?? "StatsTopTags"; }
        }

        public static string StatsMostPlaced {
            get { return ResourceManager.GetString("StatsMostPlaced", _culture) ?? "StatsMostPlaced"; }
        }

        public static string StatsColors {
            get { return ResourceManager.GetString("StatsColors", _culture) ?? "StatsColors"; }
        }

        public static string StatsBlendModes {
            get { return ResourceManager.GetString("StatsBlendModes", _culture) ?? "StatsBlendModes"; }
        }

        public static string StatsRatings {
            get { return ResourceManager.GetString("StatsRatings", _culture) ?? "StatsRatings"; }
        }

        public static string StatsFileTypes {
            get { return ResourceManager.GetString("StatsFileTypes", _culture) ?? "StatsFileTypes"; }
        }

        public static string SetRatingMenu {
            get { return ResourceManager.GetString("SetRatingMenu", _culture) ?? "SetRatingMenu"; }
        }

        public static string StatusRatingSet {
            get { return ResourceManager.GetString("StatusRatingSet", _culture) ?? "StatusRatingSet"; }
        }

        public static string StatusPlacingBatch {
            get { return ResourceManager.GetString("StatusPlacingBatch", _culture) ?? "StatusPlacingBatch"; }
        }

        public static string StatusPlacedBatch {
            get { return ResourceManager.GetString("StatusPlacedBatch", _culture) ?? "StatusPlacedBatch"; }
        }

        public static string AiDisclaimer {
            get { return ResourceManager.GetString("AiDisclaimer", _culture) ?? "AiDisclaimer"; }
        }

        public static string AiSearch {
            get { return ResourceManager.GetString("AiSearch", _culture) ?? "AiSearch"; }
        }

        public static string FindSimilar {
            get { return ResourceManager.GetString("FindSimilar", _culture) ?? "FindSimilar"; }
        }

        public static string AiSearchResult {
            get { return ResourceManager.GetString("AiSearchResult", _culture) ?? "AiSearchResult"; }
        }

        public static string ColorFilter {
            get { return ResourceManager.GetString("ColorFilter", _culture) ?? "ColorFilter"; }
        }

        public static string ColorRed {
            get { return ResourceManager.GetString("ColorRed", _culture) ?? "ColorRed"; }
        }

        public static string ColorOrange {
            get { return ResourceManager.GetString("ColorOrange", _culture) ?? "ColorOrange"; }
        }

        public static string ColorYellow {
            get { return ResourceManager.GetString("ColorYellow", _culture) ?? "ColorYellow"; }
        }

        public static string ColorGreen {
            get { return ResourceManager.GetString("ColorGreen", _culture) ?? "ColorGreen"; }
        }

        public static string ColorCyan {
            get { return ResourceManager.GetString("ColorCyan", _culture) ?? "ColorCyan"; }
        }

        public static string ColorBlue {
            get { return ResourceManager.GetString("ColorBlue", _culture) ?? "ColorBlue"; }
        }

        public static string ColorPurple {
            get { return ResourceManager.GetString("ColorPurple", _culture) ?? "ColorPurple"; }
        }

        public static string ColorPink {
            get { return ResourceManager.GetString("ColorPink", _culture) ?? "ColorPink"; }
        }

        public static string ColorGray {
            get { return ResourceManager.GetString("ColorGray", _culture) ?? "ColorGray"; }
        }

        public static string ColorDark {
            get { return ResourceManager.GetString("ColorDark", _culture) ?? "ColorDark"; }
        }

        public static string ColorLight {
            get { return ResourceManager.GetString("ColorLight", _culture) ?? "ColorLight"; }
        }

        public static string Preview {
            get { return ResourceManager.GetString("Preview", _culture) ?? "Preview"; }
        }

        public static string ClosePreview {
            get { return ResourceManager.GetString("ClosePreview", _culture) ?? "ClosePreview"; }
        }
    }
}
#pragma warning restore CS1591
