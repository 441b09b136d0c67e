/*
 * Turns folder paths typed or browsed in an installer wizard into a normalized reEngine
 * application folder and a derived suite data root, and keeps the wizard's two path boxes in step.
 * The two public resolvers share the private NormalizeTrimmedFullPath, and
 * WireWizardAutoSortHandlers binds them to wizard control events. Its handlers share local flags
 * captured by closures: one blocks re-entry while the code itself writes text, and the others
 * record whether the user chose their own suite path or profile. The wizard's controls must
 * already exist, because the method reads them and subscribes to them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Foundation.Installer;

namespace reEngine.Installer;

internal static class ReEngineWizardPathNormalizer
{
    /// <summary>
    /// Normalize any user-entered path to the reEngine application folder itself (…\reEngine).
    /// Unless the path already looks like an installed app root, append the reEngine folder name.
    /// </summary>
    public static string NormalizeWizardReEngineDir(string rawPath)
    {
        // Blank input yields an empty string, which SyncSuiteFromInstallDir treats as a signal to
        // do nothing.
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        string full = NormalizeTrimmedFullPath(rawPath);
        // The name check ignores case, so "C:\Games\REENGINE\" normalizes to "C:\Games\REENGINE"
        // and is returned without nesting another folder.
        if (string.Equals(Path.GetFileName(full), "reEngine", StringComparison.OrdinalIgnoreCase))
        {
            return full;
        }

        // If any marker file or an engines folder is already present, the path is kept as typed.
        // For example, "D:\Tools" with none of them becomes "D:\Tools\reEngine".
        bool looksLikeInstalledAppRoot =
            File.Exists(Path.Combine(full, "reEngine.exe")) ||
            File.Exists(Path.Combine(full, "app", "reEngine.exe")) ||
            File.Exists(Path.Combine(full, "reEngine.Core.dll")) ||
            Directory.Exists(Path.Combine(full, "engines"));

        return looksLikeInstalledAppRoot ? full : Path.Combine(full, "reEngine");
    }

    /// <summary>
    /// Suite data/tools root that mirrors the chosen reEngine install folder (…\reEngine\ → …\).
    /// </summary>
    public static string ResolvePreferredSuiteInstallDir(string reEngineInstallDir, string? explicitSuiteDir = null)
    {
        // An explicit suite path wins outright and is only trimmed and made absolute.
        if (!string.IsNullOrWhiteSpace(explicitSuiteDir))
        {
            return NormalizeTrimmedFullPath(explicitSuiteDir!);
        }

        string normalizedApp = NormalizeTrimmedFullPath(reEngineInstallDir);

        DirectoryInfo? parent = Directory.GetParent(normalizedApp);
        // A drive-root parent is skipped, so "C:\reEngine" keeps "C:\reEngine" as its suite root
        // rather than "C:\".
        if (parent is not null && !string.Equals(parent.FullName, Path.GetPathRoot(parent.FullName), StringComparison.OrdinalIgnoreCase))
        {
            // "C:\Apps\reEngine\reEngine" resolves to "C:\Apps\reEngine" because the parent has
            // that name. Any parent that already holds engines or toolchain is also used.
            if (string.Equals(parent.Name, "reEngine", StringComparison.OrdinalIgnoreCase)
                || Directory.Exists(Path.Combine(parent.FullName, "engines"))
                || Directory.Exists(Path.Combine(parent.FullName, "toolchain")))
            {
                return parent.FullName;
            }
        }

        // Otherwise suite data shares the app folder itself.
        return normalizedApp;
    }

    public static string ResolvePreferredEnginesRootDir(string reEngineInstallDir, string? explicitSuiteDir = null)
    {
        return Path.Combine(ResolvePreferredSuiteInstallDir(reEngineInstallDir, explicitSuiteDir), "engines");
    }

    /// <summary>
    /// When the user changes the primary (reEngine) folder, keep the secondary (suite) folder aligned
    /// unless they have manually edited the suite path.
    /// </summary>
    public static void WireWizardAutoSortHandlers(InstallerWizardForm wizard)
    {
        // With mnemonics off, an '&' in label or button text is drawn literally instead of
        // underlining the next character.
        DisableLabelMnemonics(wizard);

        // Set while the sync writes to the boxes, so handlers fired during those writes return
        // early.
        bool updating = false;
        bool userCustomizedSuiteDir = false;
        bool userCustomizedProfile = false;
        // The suite value most recently written or accepted automatically; a suite box that
        // differs from it counts as a user edit.
        string lastSyncedSuite = NormalizeTrimmedFullPath(wizard.SecondaryDirTextBox.Text);

        // Any click on a profile radio stops existing install settings from overriding the chosen
        // profile.
        wizard.LightweightProfileRadioButton.Click += (_, _) => userCustomizedProfile = true;
        wizard.FullProfileRadioButton.Click += (_, _) => userCustomizedProfile = true;

        void SyncSuiteFromInstallDir()
        {
            if (updating)
            {
                return;
            }

            string raw = wizard.InstallDirTextBox.Text;
            string normalized = NormalizeWizardReEngineDir(raw);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            updating = true;
            try
            {
                // The box is rewritten only when normalization changed the text, and the caret is
                // moved to the end.
                if (!string.Equals(raw.Trim(), normalized, StringComparison.Ordinal))
                {
                    wizard.InstallDirTextBox.Text = normalized;
                    wizard.InstallDirTextBox.SelectionStart = normalized.Length;
                }

                // Settings from an install already at this folder may supply a profile and a suite
                // root.
                LegacyMigrationHelper.TryReadExistingInstallSettings(normalized, out string existingProfile, out string existingSuiteRoot, out _);

                if (!userCustomizedProfile && !string.IsNullOrWhiteSpace(existingProfile))
                {
                    wizard.FullProfileRadioButton.Checked = string.Equals(existingProfile, "full", StringComparison.OrdinalIgnoreCase);
                    wizard.LightweightProfileRadioButton.Checked = !wizard.FullProfileRadioButton.Checked;
                }

                string currentSuite = ReEngineWizardPathNormalizer.NormalizeTrimmedFullPath(wizard.SecondaryDirTextBox.Text);
                // Sync when the user never customized the suite path, when the box is empty, or
                // when it still equals the last synced value.
                bool shouldSyncSuitePath =
                    !userCustomizedSuiteDir
                    || string.IsNullOrWhiteSpace(currentSuite)
                    || string.Equals(currentSuite, lastSyncedSuite, StringComparison.OrdinalIgnoreCase);

                if (shouldSyncSuitePath)
                {
                    string preferred = ResolvePreferredSuiteInstallDir(normalized, existingSuiteRoot);
                    if (!string.IsNullOrWhiteSpace(existingSuiteRoot))
                    {
                        preferred = NormalizeTrimmedFullPath(existingSuiteRoot!);
                    }

                    if (!string.Equals(currentSuite, preferred, StringComparison.Ordinal))
                    {
                        wizard.SecondaryDirTextBox.Text = preferred;
                        wizard.SecondaryDirTextBox.SelectionStart = preferred.Length;
                    }

                    // Recorded even when the box already matched, so later custom-edit checks
                    // compare against it.
                    lastSyncedSuite = preferred;
                }
            }
            finally
            {
                // Cleared in finally, so an exception while reading settings cannot leave every
                // handler disabled.
                updating = false;
            }
        }

        void MarkSuiteDirCustomIfDiffers()
        {
            if (updating)
            {
                return;
            }

            // The comparison ignores case, so retyping the same path in another case does not
            // count as a customization. Once the flag is set, nothing here clears it.
            if (!string.Equals(
                    ReEngineWizardPathNormalizer.NormalizeTrimmedFullPath(wizard.SecondaryDirTextBox.Text),
                    lastSyncedSuite,
                    StringComparison.OrdinalIgnoreCase))
            {
                userCustomizedSuiteDir = true;
            }
        }

        // Sync runs on browse, on leaving or validating the box, and on Enter, so every way of
        // finishing an edit is covered.
        wizard.BrowseButton.Click += (_, _) => SyncSuiteFromInstallDir();
        wizard.InstallDirTextBox.Leave += (_, _) => SyncSuiteFromInstallDir();
        wizard.InstallDirTextBox.Validating += (_, _) => SyncSuiteFromInstallDir();
        wizard.InstallDirTextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                SyncSuiteFromInstallDir();
            }
        };

        // Another button directly on the form whose text starts with "Browse" is treated as the
        // suite browse button. Nested controls are not searched.
        Button? fallbackBrowse = wizard.Controls.OfType<Button>()
            .FirstOrDefault(b => !ReferenceEquals(b, wizard.BrowseButton) &&
                                 b.Text.StartsWith("Browse", StringComparison.OrdinalIgnoreCase));
        if (fallbackBrowse is not null)
        {
            fallbackBrowse.Click += (_, _) => MarkSuiteDirCustomIfDiffers();
        }

        wizard.SecondaryDirTextBox.Leave += (_, _) => MarkSuiteDirCustomIfDiffers();
        wizard.SecondaryDirTextBox.Validating += (_, _) => MarkSuiteDirCustomIfDiffers();
        wizard.SecondaryDirTextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                MarkSuiteDirCustomIfDiffers();
            }
        };

        // MouseDown and Enter fire before Click, so a path typed without leaving the box is
        // applied before the primary action runs.
        wizard.PrimaryButton.MouseDown += (_, _) => SyncSuiteFromInstallDir();
        wizard.PrimaryButton.Enter += (_, _) => SyncSuiteFromInstallDir();
    }

    private static void DisableLabelMnemonics(Control root)
    {
        // Recurses through every descendant, not just top-level controls.
        foreach (Control control in root.Controls)
        {
            switch (control)
            {
                case Label label:
                    label.UseMnemonic = false;
                    break;
                case ButtonBase button:
                    button.UseMnemonic = false;
                    break;
            }

            if (control.HasChildren)
            {
                DisableLabelMnemonics(control);
            }
        }
    }

    /// <summary>
    /// Trims, resolves to an absolute path and strips trailing separators, except for a bare root
    /// such as "C:\", which keeps its separator.
    /// </summary>
    private static string NormalizeTrimmedFullPath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        string trimmed = rawPath.Trim();
        try
        {
            string full = Path.GetFullPath(trimmed);
            string? root = Path.GetPathRoot(full);
            if (!string.IsNullOrEmpty(root) && string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }

            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // When GetFullPath throws, for example on invalid characters, the trimmed text is
            // returned without trailing separators.
            return trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
