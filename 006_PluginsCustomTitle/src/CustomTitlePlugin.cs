/*
 * Sets up the custom-title plugin when it is constructed. It moves a rules file from the data
 * directory to the retriever's local rules path, sets the jump-list retriever on or off from a
 * boolean setting, and writes a default rules file if none exists. It then subscribes so that
 * later settings changes reach the same handler. File errors are logged and never thrown, so a bad
 * file cannot stop the plugin loading. Dispose ends the subscription and releases the title
 * retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using JumpList;
using Plugins.CustomTitle.Properties;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable {
    private readonly CustomTitleRetreiver? customTitleRetreiver;

    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;

    /// <summary>
    /// Kept so Dispose can end the settings subscription.
    /// </summary>
    private readonly IDisposable subscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver) {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;
        var snapshot = appSettings.GetSnapshot();

        var oldRulesFilePath = Path.Combine(snapshot.DataDir(), Resources.Y);
        // This runs before createLocalRulesFile, so an existing old file is moved into place
        // before any default file is written.
        MoveOldRulesFile(oldRulesFilePath, customTitleRetreiver.GetLocalRulesFilePath());

        // Applies the current snapshot directly, before the subscription is made.
        AppSettingsChanged(snapshot);

        createLocalRulesFile(this.customTitleRetreiver.GetLocalRulesFilePath());

        subscription = appSettings.SafeSubscribe(AppSettingsChanged);
    }

    private void AppSettingsChanged(IGlobalAppSettingsSnapshot snapshot) {
        // A missing or null value becomes false through GetValueOrDefault.
        var enabled = snapshot.Get<bool?>(Resources.H);
        jumpListRecentFileRetriever.SetIsEnabled(enabled.GetValueOrDefault());
    }

    private void MoveOldRulesFile(string old, string new_) {
        try {
            if (!File.Exists(old)) {
                return;
            }

            // There are four cases. If the old file holds the default text, it is deleted. If the
            // new path is absent, the old file is moved there. If the new file holds only the
            // default text, the old file replaces it. Otherwise both files are left as they are.
            if (File.ReadAllText(old) == Resources.ku) {
                File.Delete(old);
            } else if (!File.Exists(new_)) {
                createParentDir(new_);
                File.Move(old, new_);
            } else {
                if (File.ReadAllText(new_) == Resources.ku) {
                    File.Delete(new_);
                    File.Move(old, new_);
                }
            }
        }
        catch (Exception ex) {
            ApplicationLog.WriteError(ex);
        }
    }

    private void createLocalRulesFile(string rulesFile) {
        try {
            // The default content is written only when no file exists, so edited rules are never
            // overwritten.
            if (!File.Exists(rulesFile)) {
                createParentDir(rulesFile);
                File.WriteAllText(rulesFile, Resources.ku);
                ApplicationLog.WriteInfo(Resources.J, rulesFile);
            }
        }
        catch (Exception ex) {
            ApplicationLog.WriteError(ex);
        }
    }

    private static void createParentDir(string file) {
        var parentPath = Path.GetDirectoryName(file);
        // GetDirectoryName returns null for a root path, and then nothing is created.
        if (parentPath != null && !Directory.Exists(parentPath)) {
            Directory.CreateDirectory(parentPath);
        }
    }

    public void Dispose() {
        subscription.Dispose();
        customTitleRetreiver?.Dispose();
    }
}
