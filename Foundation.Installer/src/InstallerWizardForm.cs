/*
 * Runs a Windows Forms wizard that installs, upgrades or uninstalls a product through one of two
 * engines: an InstallerEngine with its runtime context, or an InstallerEngineCore with its theme.
 * Each constructor reads branding, profiles, secondary-path and legacy-migration settings from its
 * engine and then calls InitializeWizardSurface, which builds every control before it marks the
 * form initialized so that layout passes may run. The primary button drives
 * OnPrimaryActionClickedAsync, which locks the inputs, runs the engine operation (mostly on the
 * thread pool) under a CancellationTokenSource, and sends progress back through RunOnUiThread.
 * UpdateLayoutBounds then repositions controls from the options panel height and sets the window
 * height, while ExitCode tells the host the outcome: 0 success, 1 failure or cancel, 3 containment
 * violation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Foundation.Core;

namespace Foundation.Installer;

/// <summary>
/// Exactly one of _fullEngine and _coreEngine is set, depending on the constructor used, and most
/// methods branch on which one is non-null.
/// </summary>
public sealed class InstallerWizardForm : Form
{
    public const int DefaultClientWidth = 650;
    /// <summary>
    /// Lower bound for the collapsed client height; ComputeTargetClientHeight never returns less
    /// than this even when the options panel is short.
    /// </summary>
    public const int CollapsedClientHeight = 434;
    public const int ExpandedClientHeight = 544;

    /// <summary>
    /// Set only by the InstallerEngine constructor, together with _ctx; the InstallerEngineCore
    /// constructor leaves both null.
    /// </summary>
    private readonly InstallerEngine? _fullEngine;
    private readonly InstallerRuntimeContext? _ctx;
    /// <summary>
    /// Set only by the InstallerEngineCore constructor, which also supplies the optional custom
    /// install delegate and the detected legacy path.
    /// </summary>
    private readonly InstallerEngineCore? _coreEngine;
    /// <summary>
    /// Optional replacement for the core engine's install step; it receives the cancellation token
    /// and a callback taking a percentage and a message.
    /// </summary>
    private readonly Func<CancellationToken, Action<int, string>, Task<FoundationInstallResult>>? _customInstallAction;
    private readonly string? _externalPayloadPath;
    private readonly string? _offlineBundlePath;
    /// <summary>
    /// Either "ONLINE SETUP" or "OFFLINE SETUP"; it appears only in the header subtitle.
    /// </summary>
    private readonly string _deliveryLabel;
    private readonly bool _isUninstallMode;
    private readonly string _displayName;
    private readonly string _version;
    private readonly string _subtitle;
    private readonly Color _accentColor;
    private readonly Color _bgPrimary;
    private readonly Color _bgCard;
    private readonly bool _allowAutoStart;

    private readonly SecondaryPathPickerOptions? _secondaryPickerOptions;
    /// <summary>
    /// False in uninstall mode; it decides whether the second path row is visible and enabled and
    /// whether SecondaryInstallDir returns anything.
    /// </summary>
    private readonly bool _hasSecondaryPicker;
    /// <summary>
    /// Decides whether the migration checkbox is shown; MigrateLegacyChecked also requires it, so a
    /// checked but hidden box counts as unchecked.
    /// </summary>
    private readonly bool _showLegacyMigration;
    /// <summary>
    /// Filled only by the core constructor outside uninstall mode; the core install path migrates
    /// from here when the user opts in.
    /// </summary>
    private readonly string? _legacyDetectedPath;
    /// <summary>
    /// Normalized by InstallerManifestStore; the value "multi-line" doubles the subtitle height,
    /// drops ellipsis and adds 16 pixels below the status label.
    /// </summary>
    private readonly string _layoutMode;
    private readonly IReadOnlyList<string> _supportedProfiles;

    private readonly string? _logoPath;
    private readonly string? _iconPath;
    private readonly Color _textPrimary;
    private readonly Color _borderSubtle;
    private readonly InstallerMarkupButtons? _buttonOverrides;
    private readonly IReadOnlyDictionary<string, InstallerMarkupTooltip>? _tooltips;
    private readonly System.Reflection.Assembly? _payloadAssembly;

    // Controls
    private Panel? _headerPanel;
    private Panel? _bodyPanel;
    private Panel? _footerPanel;
    private Panel? _optionsPanel;
    private PictureBox? _picAppIcon;
    private Label? _lblTitle;
    private Label? _lblSub;

    private Label? _lblDirHeader;
    private TextBox? _txtInstallDir;
    private Button? _btnBrowse;

    private Label? _lblSecondaryDirHeader;
    private TextBox? _txtSecondaryDir;
    private Button? _btnSecondaryBrowse;

    private Label? _lblProfileHeader;
    private RadioButton? _rbProfileLightweight;
    private RadioButton? _rbProfileFull;
    private RadioButton? _rbProfileCustom;

    private ToolTip? _wizardToolTip;
    private CheckBox? _chkShortcuts;
    private CheckBox? _chkAutoStart;
    private CheckBox? _chkLaunchAfter;
    private CheckBox? _chkMigrateLegacy;
    private CheckBox? _chkPurgeData;

    private Label? _lblModeBadge;
    private Label? _lblStatus;
    private ProgressBar? _progressBar;
    private Button? _btnToggleDetails;
    private TextBox? _txtLog;
    private Button? _btnPrimary;
    private Button? _btnCancel;

    private CancellationTokenSource? _cts;

    public Panel? HeaderPanel => _headerPanel;
    public Panel? FooterPanel => _footerPanel;
    public Panel? OptionsPanel => _optionsPanel;

    public Button? PrimaryButton => _btnPrimary;

    public Button? CancelButton => _btnCancel;

    public Button? BrowseButton => _btnBrowse;

    public Button? DetailsToggleButton => _btnToggleDetails;

    public Label? ModeBadgeLabel => _lblModeBadge;

    public Label? TitleLabel => _lblTitle;

    public Label? SubtitleLabel => _lblSub;

    public TextBox? InstallDirTextBox => _txtInstallDir;

    public TextBox? LogTextBox => _txtLog;

    public ProgressBar? SetupProgressBar => _progressBar;

    public Label? StatusLabel => _lblStatus;

    public CheckBox? ShortcutsCheckBox => _chkShortcuts;

    public CheckBox? AutoStartCheckBox => _chkAutoStart;

    public CheckBox? LaunchAfterCheckBox => _chkLaunchAfter;

    public CheckBox? MigrateLegacyCheckBox => _chkMigrateLegacy;

    public RadioButton? LightweightProfileRadioButton => _rbProfileLightweight;

    public RadioButton? FullProfileRadioButton => _rbProfileFull;

    public RadioButton? CustomProfileRadioButton => _rbProfileCustom;

    public TextBox? SecondaryDirTextBox => _txtSecondaryDir;

    public string LayoutMode => _layoutMode;

    public IReadOnlyList<string> SupportedProfiles => _supportedProfiles;

    /// <summary>
    /// Returns null before the tooltip controller exists or when no tooltip was applied to the
    /// control.
    /// </summary>
    public string? GetControlTooltip(Control control)
    {
        return _wizardToolTip?.GetToolTip(control);
    }

    /// <summary>
    /// Checks the radio buttons in the order custom, full, lightweight; when none is checked it
    /// falls back to the first supported profile. For example, a supported list of ["server"] shows
    /// no radio button, so the result is "server".
    /// </summary>
    public string SelectedProfileId
    {
        get
        {
            if (_rbProfileCustom?.Checked == true)
            {
                return "custom";
            }

            if (_rbProfileFull?.Checked == true)
            {
                return "full";
            }

            if (_rbProfileLightweight?.Checked == true)
            {
                return "lightweight";
            }

            // Reached when no radio is checked, such as when the supported list names none of the
            // three built-in profiles.
            return _supportedProfiles.FirstOrDefault() ?? "lightweight";
        }
    }

    /// <summary>
    /// Empty when no secondary picker is shown, even if the hidden text box holds a path; otherwise
    /// the trimmed text.
    /// </summary>
    public string SecondaryInstallDir
    {
        get
        {
            if (!_hasSecondaryPicker || _txtSecondaryDir is null)
            {
                return string.Empty;
            }

            return _txtSecondaryDir.Text.Trim();
        }
    }

    public bool MigrateLegacyChecked => _showLegacyMigration && _chkMigrateLegacy?.Checked == true;

    public bool IsAutoStartAllowed => _allowAutoStart;

    public bool IsDetailsExpanded => _isDetailsExpanded;

    /// <summary>
    /// Starts at 1 so that closing the window by any route other than a successful run reports
    /// failure to the host.
    /// </summary>
    public int ExitCode { get; private set; } = 1;
    /// <summary>
    /// Guards UpdateLayoutBounds, which Resize handlers can call while controls are still being
    /// built and some fields are still null.
    /// </summary>
    private bool _controlsInitialized;
    /// <summary>
    /// Once true, the primary button acts as Finish or Launch, and badge refreshes stop changing
    /// its text and color.
    /// </summary>
    private bool _completedSuccessfully;
    private bool _isDetailsExpanded;
    /// <summary>
    /// Taken from the engine result rather than the text box, so a launch uses the directory the
    /// engine actually reported.
    /// </summary>
    private string _completedInstallDir = string.Empty;

    /// <summary>
    /// Full-engine path: every startup value comes from an explicit argument first, then
    /// ctx.ConfigOverride, then the engine's descriptor.
    /// </summary>
    public InstallerWizardForm(
        InstallerEngine engine,
        InstallerRuntimeContext ctx,
        string? initialInstallDir = null,
        string? externalPayloadPath = null,
        bool isUninstallMode = false,
        bool initialCreateShortcuts = true,
        bool initialAutoStart = false,
        bool initialLaunchAfter = true,
        bool initialPurgeData = false,
        string? initialProfileId = null,
        string? initialSecondaryDir = null,
        string? secondaryFlagName = null,
        bool initialMigrateLegacy = false,
        bool? showLegacyMigration = null,
        System.Reflection.Assembly? payloadAssembly = null,
        string? offlineBundlePath = null)
    {
        _fullEngine = engine ?? throw new ArgumentNullException(nameof(engine));
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        // An explicit assembly wins; otherwise the engine's payload assembly is used to load logo
        // and icon resources.
        _payloadAssembly = payloadAssembly ?? _fullEngine.PayloadAssembly;
        _externalPayloadPath = externalPayloadPath;
        _offlineBundlePath = offlineBundlePath;
        _isUninstallMode = isUninstallMode;

        var descriptor = _fullEngine.Descriptor;
        _deliveryLabel = descriptor.IsOnlineSetup ? "ONLINE SETUP" : "OFFLINE SETUP";
        _displayName = descriptor.DisplayName;
        _version = descriptor.Version;
        _subtitle = descriptor.EffectiveSubtitle;
        _allowAutoStart = descriptor.AllowAutoStart;

        // Each brand color falls back to a fixed default when the descriptor's hex string cannot
        // be parsed.
        _accentColor = InstallerWizardControls.ParseHexColor(descriptor.BrandAccentHex, Color.FromArgb(14, 165, 233));
        _bgPrimary = InstallerWizardControls.ParseHexColor(descriptor.SurfaceBackdropHex, Color.FromArgb(14, 17, 23));
        _bgCard = InstallerWizardControls.ParseHexColor(descriptor.SurfaceCardHex, Color.FromArgb(22, 27, 36));
        _textPrimary = InstallerWizardControls.ParseHexColor(descriptor.TextPrimaryHex, TextPrimary);
        _borderSubtle = InstallerWizardControls.ParseHexColor(descriptor.BorderHex, BorderSubtle);
        _layoutMode = InstallerManifestStore.NormalizeLayoutMode(descriptor.LayoutMode);
        _supportedProfiles = InstallerManifestStore.NormalizeSupportedProfiles(descriptor.SupportedProfiles);
        _logoPath = descriptor.LogoPath;
        _iconPath = descriptor.IconPath;
        _buttonOverrides = descriptor.Buttons;
        _tooltips = descriptor.Tooltips;

        // Profile precedence: explicit argument, then the config override's InstallProfile, then
        // the descriptor's default profile.
        string selectedProfileId = initialProfileId ?? ctx.ConfigOverride?.InstallProfile ?? descriptor.DefaultProfile;
        // A ReEngine directory override wins over a suite directory override when both are set.
        string? selectedSecondaryDir = initialSecondaryDir ?? ctx.ConfigOverride?.ReEngineInstallDir ?? ctx.ConfigOverride?.SuiteInstallDir;
        if (!string.IsNullOrWhiteSpace(selectedSecondaryDir))
        {
            // Legacy secondary-directory overrides (e.g. --reengine-dir) must override
            // manifest pickers so companion-suite orchestration can still isolate installs
            // into a dedicated path while preserving the active CLI flag name on execution.
            var flagName = secondaryFlagName
                ?? (string.IsNullOrWhiteSpace(ctx.ConfigOverride?.ReEngineInstallDir) ? "--suite-dir" : "--reengine-dir");
            var secondaryLabel = flagName.Equals("--reengine-dir", StringComparison.OrdinalIgnoreCase)
                ? "Companion reEngine Directory:"
                : "Companion Suite Directory:";
            _secondaryPickerOptions = new SecondaryPathPickerOptions(
                flagName,
                secondaryLabel,
                selectedSecondaryDir);
        }
        else if (descriptor.SecondaryPickers is { Count: > 0 })
        {
            _secondaryPickerOptions = descriptor.SecondaryPickers[0];
            selectedSecondaryDir = _secondaryPickerOptions.DefaultPath;
        }

        // Only a directory the caller did not pass explicitly is rebased into the sandbox, because
        // override and manifest defaults are host paths.
        if (string.IsNullOrWhiteSpace(initialSecondaryDir) &&
            !string.IsNullOrWhiteSpace(selectedSecondaryDir) &&
            ctx.IsSandboxActive)
        {
            // Wizard primitive input — initialSecondaryDir was not passed by the
            // engine, so the host-side default must be rebased to the sandbox if
            // the active exec session is sandboxed.
            selectedSecondaryDir = KnownFolderPaths.MapHostPathToSandbox(
                selectedSecondaryDir,
                ctx.Sandbox);
        }

        // In this constructor a directory alone cannot show the picker; options are always built
        // when a directory was found, so both routes set _secondaryPickerOptions.
        _hasSecondaryPicker = !isUninstallMode && _secondaryPickerOptions is not null;
        // Because ?? binds more loosely than ||, an explicit showLegacyMigration value decides on
        // its own; only when it is null do the descriptor flag, the initial checkbox state and the
        // config override combine.
        _showLegacyMigration = !isUninstallMode && (showLegacyMigration ?? descriptor.AllowLegacyMigration || initialMigrateLegacy || ctx.ConfigOverride?.MigrateLegacy == true);
        // A blank or whitespace initial directory is treated as absent and the engine's default
        // directory is used.
        var defaultDir = !string.IsNullOrWhiteSpace(initialInstallDir)
            ? initialInstallDir!
            : _fullEngine.ResolveDefaultInstallDirectory();
        // Auto-start can only start checked when the descriptor allows it, whatever the caller
        // passed.
        InitializeWizardSurface(defaultDir, initialCreateShortcuts, _allowAutoStart && initialAutoStart, initialLaunchAfter, initialPurgeData, selectedProfileId, selectedSecondaryDir, initialMigrateLegacy);
    }

    /// <summary>
    /// Core-engine path: branding comes from the engine's theme, and the checkbox defaults are
    /// fixed in the final call rather than taken as parameters.
    /// </summary>
    public InstallerWizardForm(
        InstallerEngineCore engine,
        bool isUninstallMode = false,
        string? initialInstallDir = null,
        Func<CancellationToken, Action<int, string>, Task<FoundationInstallResult>>? customInstallAction = null,
        string? initialProfileId = null,
        string? initialSecondaryDir = null,
        bool initialMigrateLegacy = false,
        bool? showLegacyMigration = null,
        System.Reflection.Assembly? payloadAssembly = null)
    {
        _coreEngine = engine ?? throw new ArgumentNullException(nameof(engine));
        // Resource lookup falls back to the entry assembly, then to the assembly holding this
        // form.
        _payloadAssembly = payloadAssembly ?? System.Reflection.Assembly.GetEntryAssembly() ?? typeof(InstallerWizardForm).Assembly;
        _isUninstallMode = isUninstallMode;
        _customInstallAction = customInstallAction;

        var theme = _coreEngine.Theme;
        // Any delivery kind other than "onlineSetup", compared without case, is labelled offline.
        _deliveryLabel = string.Equals(theme.InstallerDeliveryKind, "onlineSetup", StringComparison.OrdinalIgnoreCase)
            ? "ONLINE SETUP"
            : "OFFLINE SETUP";
        _displayName = theme.DisplayName;
        _version = theme.Version;
        _subtitle = theme.Subtitle;
        _allowAutoStart = theme.AllowAutoStart;

        _accentColor = InstallerWizardControls.ParseHexColor(theme.BrandAccentHex, Color.FromArgb(14, 165, 233));
        _bgPrimary = InstallerWizardControls.ParseHexColor(theme.SurfaceBackdropHex, Color.FromArgb(14, 17, 23));
        _bgCard = InstallerWizardControls.ParseHexColor(theme.SurfaceCardHex, Color.FromArgb(22, 27, 36));
        _textPrimary = InstallerWizardControls.ParseHexColor(theme.TextPrimaryHex, TextPrimary);
        _borderSubtle = InstallerWizardControls.ParseHexColor(theme.BorderHex, BorderSubtle);
        _layoutMode = InstallerManifestStore.NormalizeLayoutMode(theme.LayoutMode);
        // Profile ids come from SupportedProfiles, else from the ids of AvailableProfiles, else
        // null; normalization decides the list in the null case.
        _supportedProfiles = InstallerManifestStore.NormalizeSupportedProfiles(
            theme.SupportedProfiles ?? (theme.AvailableProfiles.Count > 0 ? theme.AvailableProfiles.Select(p => p.Id) : null));
        _logoPath = theme.HeaderLogoResource;
        _iconPath = theme.WindowIconResource;
        _buttonOverrides = theme.Buttons;
        _tooltips = theme.Tooltips;

        // A single SecondaryPathPicker in the theme takes priority over the first entry of the
        // SecondaryPickers list.
        _secondaryPickerOptions = theme.SecondaryPathPicker ?? theme.SecondaryPickers?.FirstOrDefault();
        var selectedSecondaryDir = !string.IsNullOrWhiteSpace(initialSecondaryDir)
            ? initialSecondaryDir
            : _secondaryPickerOptions?.DefaultPath;

        // Same rebasing rule as the full-engine constructor: only an engine-supplied default is
        // mapped into the sandbox.
        if (string.IsNullOrWhiteSpace(initialSecondaryDir) &&
            !string.IsNullOrWhiteSpace(selectedSecondaryDir) &&
            _coreEngine.IsSandboxActive)
        {
            selectedSecondaryDir = KnownFolderPaths.MapHostPathToSandbox(
                selectedSecondaryDir,
                _coreEngine.Sandbox);
        }
        // Unlike the full-engine constructor, a passed directory alone also shows the picker; the
        // label then falls back to "Companion Directory:" and the flag name is null.
        _hasSecondaryPicker = !isUninstallMode && (_secondaryPickerOptions is not null || !string.IsNullOrWhiteSpace(selectedSecondaryDir));

        // Legacy detection runs only outside uninstall mode, and a found path also makes the
        // migration checkbox visible below unless the caller overrides it.
        _legacyDetectedPath = !isUninstallMode ? _coreEngine.DetectLegacyFlatInstall() : null;

        // As above, an explicit showLegacyMigration argument overrides every other condition.
        _showLegacyMigration = !isUninstallMode && (showLegacyMigration ?? (theme.AllowLegacyMigration || initialMigrateLegacy || _legacyDetectedPath is not null));

        var defaultDir = _coreEngine.ResolveTargetInstallDir(initialInstallDir);
        var selectedProfileId = initialProfileId ?? theme.DefaultProfileId;
        // Fixed defaults for this path: shortcuts on, auto-start off, launch-after on, purge off.
        InitializeWizardSurface(defaultDir, true, false, true, false, selectedProfileId, selectedSecondaryDir, initialMigrateLegacy);
    }

    /// <summary>
    /// Builds the header strip and the primary path row; the path controls are later added straight
    /// to the form, not to the body panel.
    /// </summary>
    private void InitializeHeaderAndDestinationControls(string defaultDir, string? initialSecondaryDir, Icon? extractedIcon)
    {
        _headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Size = new Size(DefaultClientWidth, 76),
            BackColor = _bgCard,
            Padding = new Padding(22, 14, 22, 12)
        };

        // A logo resource takes priority; the window icon's bitmap is used only when no logo
        // loads, and with neither the picture box stays hidden.
        var iconImage = InstallerWizardControls.TryLoadImage(_logoPath, _payloadAssembly) ?? extractedIcon?.ToBitmap();
        _picAppIcon = new PictureBox
        {
            Size = new Size(36, 36),
            Location = new Point(22, 20),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Visible = iconImage is not null,
            Image = iconImage
        };

        // Text starts at 68 pixels to clear the 36-pixel icon at x 22, or at the 22-pixel margin
        // when there is no icon.
        int textX = iconImage is not null ? 68 : 22;
        var isMultiLine = string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase);
        if (isMultiLine)
        {
            // Multi-line mode grows the header from 76 to 90 pixels to hold a two-line subtitle.
            _headerPanel.Height = 90;
        }

        var titleFont = new Font("Segoe UI Semibold", 13f, FontStyle.Bold);
        // Measuring "Mg" covers both ascender and descender, so the label is tall enough for the
        // font at any DPI, with a 28-pixel minimum.
        var titleHeight = Math.Max(28, TextRenderer.MeasureText("Mg", titleFont).Height + 4);

        _lblTitle = new Label
        {
            Text = _isUninstallMode ? _displayName + " — Remove Installation" : _displayName + " — Setup Wizard",
            Font = titleFont,
            ForeColor = _textPrimary,
            AutoSize = false,
            AutoEllipsis = true,
            Location = new Point(textX, 13),
            Size = new Size(DefaultClientWidth - textX - 150, titleHeight)
        };

        var subFont = new Font("Segoe UI", 8.75f, FontStyle.Regular);
        var subLineHeight = Math.Max(20, TextRenderer.MeasureText("Mg", subFont).Height + 4);
        var subHeaderHeight = isMultiLine ? subLineHeight * 2 : subLineHeight;

        _lblSub = new Label
        {
            Text = _isUninstallMode
                ? "Version " + _version + "  •  Preserves data\\, saves\\, and logs\\ unless purged below"
                : $"Version {_version}  •  {_deliveryLabel}  •  {_subtitle}",
            Font = subFont,
            ForeColor = TextMuted,
            AutoSize = false,
            AutoEllipsis = !isMultiLine,
            Location = new Point(textX, 43),
            Size = new Size(DefaultClientWidth - textX - 150, subHeaderHeight)
        };

        // The location here is provisional; UpdateLayoutBounds right-aligns the badge once its
        // text and preferred width are known.
        _lblModeBadge = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
            ForeColor = _accentColor,
            Location = new Point(495, 16),
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        _headerPanel.Controls.Add(_picAppIcon);
        _headerPanel.Controls.Add(_lblTitle);
        _headerPanel.Controls.Add(_lblSub);
        _headerPanel.Controls.Add(_lblModeBadge);
        // Header resizes reflow the badge and title widths.
        _headerPanel.Resize += (_, _) => UpdateLayoutBounds();

        // Fills whatever the docked header and footer leave; the loose controls are brought in
        // front of it at the end of InitializeOptionsAndFooterControls.
        _bodyPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 16, 22, 12),
            BackColor = _bgPrimary
        };

        _lblDirHeader = new Label
        {
            Text = _isUninstallMode ? "Installed Location:" : "Destination Folder:",
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            ForeColor = _textPrimary,
            AutoSize = true,
            Location = new Point(22, 90)
        };

        _txtInstallDir = new TextBox
        {
            Text = defaultDir,
            Location = new Point(22, 114),
            Width = 502,
            Height = 29,
            BackColor = BgInput,
            ForeColor = _textPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5f, FontStyle.Regular),
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };
        // Each edit of the path refreshes the badge, which queries the engine for ownership and
        // existing installation on every keystroke.
        _txtInstallDir.TextChanged += (_, _) => UpdateUpgradeDetectionBadge();

        _btnBrowse = new Button
        {
            Text = "Change...",
            Location = new Point(532, 112),
            Size = new Size(96, 29),
            FlatStyle = FlatStyle.Flat,
            BackColor = _bgCard,
            ForeColor = _textPrimary,
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };
        _btnBrowse.FlatAppearance.BorderColor = _borderSubtle;
        _btnBrowse.Click += OnBrowseClicked;

        // The secondary row is always created, even when hidden, so later code can dereference its
        // fields unconditionally.
        InitializeSecondaryDestinationControls(initialSecondaryDir);
    }

    /// <summary>
    /// Builds the whole form in a fixed order: window properties, icon, header and path rows,
    /// options and footer, then the first badge and layout pass.
    /// </summary>
    private void InitializeWizardSurface(
        string defaultDir,
        bool initialCreateShortcuts,
        bool initialAutoStart,
        bool initialLaunchAfter,
        bool initialPurgeData,
        string? initialProfileId,
        string? initialSecondaryDir,
        bool initialMigrateLegacy)
    {
        Text = _isUninstallMode
            ? _displayName + " Uninstall (v" + _version + ")"
            : _displayName + " Setup (v" + _version + ")";
        ClientSize = new Size(DefaultClientWidth, CollapsedClientHeight);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = _bgPrimary;
        ForeColor = TextPrimary;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        // Icon resource first, then the running executable's associated icon; any exception leaves
        // the default form icon in place.
        var extractedIcon = InstallerWizardControls.TryLoadIcon(_iconPath, _payloadAssembly);
        try
        {
            if (extractedIcon is null)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                {
                    extractedIcon = Icon.ExtractAssociatedIcon(exePath);
                }
            }

            if (extractedIcon is not null)
            {
                Icon = extractedIcon;
            }
        }
        catch (Exception)
        {
            // Ignore icon load failures and use default
        }

        // Must run before the options step, because that step puts _txtInstallDir and
        // _txtSecondaryDir into the tooltip map and adds them to the form.
        InitializeHeaderAndDestinationControls(defaultDir, initialSecondaryDir, extractedIcon);
        InitializeOptionsAndFooterControls(initialCreateShortcuts, initialAutoStart, initialLaunchAfter, initialPurgeData, initialProfileId, initialMigrateLegacy);

        // Set only after every control exists, since the badge and layout methods dereference the
        // control fields with the null-forgiving operator.
        _controlsInitialized = true;
        // The badge is set before layout so its preferred width is final when UpdateLayoutBounds
        // right-aligns it.
        UpdateUpgradeDetectionBadge();
        UpdateLayoutBounds();
        AppendLogLine(_displayName + " Setup v" + _version + " initialized.");
        AppendLogLine("Target directory: " + _txtInstallDir!.Text);
        if (_hasSecondaryPicker)
        {
            AppendLogLine("Secondary directory (" + _secondaryPickerOptions?.FlagName + "): " + _txtSecondaryDir!.Text);
        }
    }

    /// <summary>
    /// Picks one of three badge states for the current path (foreign owner, upgrade, fresh install)
    /// and, until completion, recolors the primary button to match.
    /// </summary>
    private void UpdateUpgradeDetectionBadge()
    {
        if (_isUninstallMode)
        {
            _lblModeBadge!.Text = "UNINSTALL MODE";
            _lblModeBadge.ForeColor = AccentDanger;
            UpdateLayoutBounds();
            return;
        }

        var targetDir = _txtInstallDir!.Text.Trim();
        // Null when only the core engine exists; the core engine's static theme check then decides
        // foreign ownership.
        var ownership = _fullEngine?.CheckDirectoryOwnership(targetDir).Status;

        if (ownership.GetValueOrDefault() == InstallDirectoryOwnership.OwnedByForeignProduct || (_coreEngine is not null && InstallerEngine.CheckForeignOwnershipForTheme(targetDir, _coreEngine.Theme.AppId, _coreEngine.Theme.DisplayName, out _)))
        {
            _lblModeBadge!.Text = "FOREIGN APP DETECTED";
            _lblModeBadge.ForeColor = AccentDanger;
            if (!_completedSuccessfully)
            {
                // A foreign-owned folder keeps the install wording but turns the button to the
                // danger color.
                _btnPrimary!.Text = _buttonOverrides?.InstallText ?? "Install Now";
                _btnPrimary.BackColor = AccentDanger;
            }
        }
        else
        {
            // The full engine checks for installation artifacts and the core engine for an
            // existing installation; with neither engine the path counts as fresh.
            var hasArtifacts = _fullEngine is not null
                ? _fullEngine.HasExistingInstallationArtifacts(targetDir)
                : _coreEngine is not null && _coreEngine.HasExistingInstallation(targetDir);

            if (hasArtifacts)
            {
                _lblModeBadge!.Text = "UPGRADE DETECTED";
                _lblModeBadge.ForeColor = AccentEmerald;
                if (!_completedSuccessfully)
                {
                    _btnPrimary!.Text = _buttonOverrides?.UpgradeText ?? "Upgrade Now";
                    _btnPrimary.BackColor = AccentEmerald;
                }
            }
            else
            {
                _lblModeBadge!.Text = "FRESH INSTALL";
                _lblModeBadge.ForeColor = _accentColor;
                if (!_completedSuccessfully)
                {
                    _btnPrimary!.Text = _buttonOverrides?.InstallText ?? "Install Now";
                    _btnPrimary.BackColor = _accentColor;
                }
            }
        }

        UpdateLayoutBounds();
    }

    /// <summary>
    /// Opens at the current path if that folder exists, else at LocalApplicationData resolved for
    /// the active sandbox. A cancelled or blank choice leaves the text alone; an accepted one
    /// triggers the badge refresh through TextChanged.
    /// </summary>
    private void OnBrowseClicked(object? sender, EventArgs e)
    {
        var sandbox = _ctx?.EffectiveSandbox ?? _coreEngine?.EffectiveSandbox;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select " + _displayName + " installation directory",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(_txtInstallDir!.Text)
                ? _txtInstallDir.Text
                : KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, sandbox)
        };

        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            _txtInstallDir.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Same as the primary browse handler, using the picker's label in the dialog title.
    /// </summary>
    private void OnSecondaryBrowseClicked(object? sender, EventArgs e)
    {
        var sandbox = _ctx?.EffectiveSandbox ?? _coreEngine?.EffectiveSandbox;
        using var dialog = new FolderBrowserDialog();
        dialog.Description = "Select " + (_secondaryPickerOptions?.Label ?? "companion directory");
        dialog.UseDescriptionForTitle = true;
        dialog.SelectedPath = Directory.Exists(_txtSecondaryDir!.Text)
            ? _txtSecondaryDir.Text
            : KnownFolderPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, sandbox);

        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            _txtSecondaryDir.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Runs in two phases: after a successful run the button only finishes (and may launch);
    /// otherwise it validates the path, locks the inputs and runs the engine operation.
    /// </summary>
    private async Task OnPrimaryActionClickedAsync()
    {
        if (_completedSuccessfully)
        {
            // With a context its flag decides; otherwise the core engine's flag must be true to
            // suppress the launch.
            var suppressMutation = _ctx is not null
                ? _ctx.ShouldSuppressHostMutations
                : _coreEngine?.ShouldSuppressHostMutations == true;
            if (!_isUninstallMode && _chkLaunchAfter!.Checked && !suppressMutation)
            {
                TryLaunchInstalledApplication(_completedInstallDir);
            }
            // Set again here, since ExitCode could only be 0 already if the run succeeded.
            ExitCode = 0;
            Close();
            return;
        }

        var targetDir = _txtInstallDir!.Text.Trim();
        // A blank path returns before any input is locked, so the user can correct it at once.
        if (string.IsNullOrWhiteSpace(targetDir))
        {
            if (!ShouldSuppressModalDialogs)
            {
                MessageBox.Show(this, "Please specify a valid target installation folder.", _displayName + " Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        // Every input is disabled, hidden ones included, but Cancel stays enabled so
        // OnCancelClicked can reach _cts while the task runs.
        _txtInstallDir.Enabled = false;
        _btnBrowse!.Enabled = false;
        _txtSecondaryDir!.Enabled = false;
        _btnSecondaryBrowse!.Enabled = false;
        _rbProfileLightweight!.Enabled = false;
        _rbProfileFull!.Enabled = false;
        _rbProfileCustom!.Enabled = false;
        _chkShortcuts!.Enabled = false;
        _chkAutoStart!.Enabled = false;
        _chkMigrateLegacy!.Enabled = false;
        _chkPurgeData!.Enabled = false;
        _btnPrimary!.Enabled = false;

        // Marquee because the engines' string progress carries no percentage; only the custom
        // action's callback switches back to Blocks.
        _progressBar!.Style = ProgressBarStyle.Marquee;

        // Non-null only while an operation runs; OnCancelClicked uses that to choose between
        // cancelling and closing.
        _cts = new CancellationTokenSource();
        // Created on the UI thread, so Progress posts its callbacks there; RunOnUiThread
        // additionally drops messages once the form is disposed.
        var progress = new Progress<string>(msg =>
        {
            RunOnUiThread(() =>
            {
                _lblStatus!.Text = msg;
                AppendLogLine(msg);
            });
        });

        try
        {
            try
            {
                InstallerOperationResult result;
                if (_fullEngine is not null)
                {
                    if (_isUninstallMode)
                    {
                        bool purge = _chkPurgeData!.Checked;
                        // Task.Run with an async lambda waits for the inner task, so the await
                        // finishes only when the uninstall itself does.
                        result = await Task.Run(() => _fullEngine.UninstallAsync(targetDir, purge, _cts.Token, progress));
                    }
                    else
                    {
                        // Auto-start is passed only when allowed, the secondary directory is null
                        // when empty or hidden, and the flag name may be null.
                        var installOpts = new InstallerInstallOptions(
                            targetDir,
                            _chkShortcuts!.Checked,
                            _allowAutoStart && _chkAutoStart!.Checked,
                            _externalPayloadPath,
                            SelectedProfileId,
                            _hasSecondaryPicker && !string.IsNullOrWhiteSpace(SecondaryInstallDir) ? SecondaryInstallDir : null,
                            _secondaryPickerOptions?.FlagName,
                            MigrateLegacyChecked)
                        {
                            OfflineBundlePath = _offlineBundlePath
                        };
                        result = await Task.Run(() => _fullEngine.InstallAsync(installOpts, _cts.Token, progress));
                    }
                }
                else
                {
                    // Legacy direct core pipeline (embedded payload fallback or uninstaller)
                    FoundationInstallResult coreResult;
                    if (_isUninstallMode)
                    {
                        bool purge = _chkPurgeData!.Checked;
                        // On the thread pool, as the full engine's uninstall above, so the window
                        // keeps responding.
                        coreResult = await Task.Run(() => _coreEngine!.Uninstall(targetDir, purge));
                    }
                    else
                    {
                        if (_customInstallAction is not null)
                        {
                            // Awaited directly on the UI context rather than through Task.Run, so
                            // the delegate decides where its own work runs.
                            coreResult = await _customInstallAction(_cts.Token, (pct, msg) =>
                            {
                                RunOnUiThread(() =>
                                {
                                    _progressBar!.Style = ProgressBarStyle.Blocks;
                                    // Clamped so an out-of-range report cannot throw: 140 becomes
                                    // 100 and -5 becomes 0.
                                    _progressBar.Value = Math.Clamp(pct, 0, 100);
                                    _lblStatus!.Text = msg;
                                    AppendLogLine(msg);
                                });
                            });
                        }
                        else
                        {
                            // Migration runs before the install, only when the checkbox is visible
                            // and checked and a legacy path was detected.
                            if (_coreEngine is not null && MigrateLegacyChecked && !string.IsNullOrWhiteSpace(_legacyDetectedPath))
                            {
                                await _coreEngine.MigrateLegacyInstallAsync(_legacyDetectedPath!, targetDir, true, false, _cts.Token);
                            }

                            // Lowercases the display name and strips spaces, underscores and
                            // hyphens; for example "My App-Name_2" becomes "myappname2".
                            var labelName = _displayName.ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal).Replace("-", "", StringComparison.Ordinal);
                            // Without a custom action, the core engine installs from a two-entry
                            // archive built here: a text entry at payload/bin/<label>.exe and a
                            // small JSON manifest holding the label and a format version.
                            var fallbackFiles = new Dictionary<string, string>
                            {
                                { $"payload/bin/{labelName}.exe", "PENDING_REBUILD=True" },
                                { "payload/manifest/install-manifest.json", "{\"name\":\"" + labelName + "\",\"format_version\":\"generic-v1.0\"}" }
                            };
                            using var zipMemory = new MemoryStream();
                            // leaveOpen is true so that disposing the archive writes its central
                            // directory but keeps the memory stream usable.
                            using (var archive = new System.IO.Compression.ZipArchive(zipMemory, System.IO.Compression.ZipArchiveMode.Create, true))
                            {
                                foreach (var kvp in fallbackFiles)
                                {
                                    var entry = archive.CreateEntry(kvp.Key);
                                    using var w = new StreamWriter(entry.Open(), Encoding.UTF8);
                                    w.Write(kvp.Value);
                                }
                            }
                            // Rewound so the engine reads the archive from its first byte.
                            zipMemory.Position = 0;

                            coreResult = await _coreEngine!.InstallOrUpgradeFromZipAsync(zipMemory, targetDir, null, _cts.Token);
                        }
                    }

                    // Maps the core result to the common result type; the last two values are
                    // fixed to false and null for this path.
                    result = new InstallerOperationResult(
                        coreResult.Success,
                        coreResult.InstallDirectory,
                        coreResult.PayloadSha256,
                        coreResult.FileCount,
                        coreResult.Message,
                        false,
                        null);
                }

                // After the await the code is back on the UI context, so this normally runs at
                // once; the wrapper still skips the update if the form was disposed meanwhile.
                RunOnUiThread(() =>
                {
                    _progressBar!.Style = ProgressBarStyle.Blocks;
                    if (result.Success)
                    {
                        _progressBar.Value = 100;
                        _completedSuccessfully = true;
                        _completedInstallDir = result.InstallDirectory;
                        ExitCode = 0;

                        _lblStatus!.Text = result.Message;
                        _lblStatus.ForeColor = AccentEmerald;
                        AppendLogLine("SUCCESS: " + result.Message);

                        // "Launch" only when installing with launch-after checked; the next click
                        // then takes the completed branch at the top.
                        _btnPrimary!.Text = !_isUninstallMode && _chkLaunchAfter!.Checked ? "Launch" : "Finish";
                        _btnPrimary.BackColor = AccentEmerald;
                        _btnPrimary.Enabled = true;
                        // Hiding Cancel leaves the primary button as the only way to finish, so
                        // the exit code stays 0.
                        _btnCancel!.Visible = false;
                        UpdateLayoutBounds();
                    }
                    else
                    {
                        _progressBar.Value = 0;
                        ExitCode = 1;
                        _lblStatus!.Text = "Error: " + result.Message;
                        _lblStatus.ForeColor = AccentDanger;
                        AppendLogLine("ERROR: " + result.Message);
                        // The log opens automatically on failure so the error lines are visible.
                        SetDetailsExpanded(true);

                        if (!ShouldSuppressModalDialogs)
                        {
                            MessageBox.Show(this, result.Message, _displayName + " Setup Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        ReEnableInputsAfterFailure();
                    }
                });
            }
            catch (Exception ex)
            {
                RunOnUiThread(() =>
                {
                    _progressBar!.Style = ProgressBarStyle.Blocks;
                    _progressBar.Value = 0;
                    // 3 marks a sandbox containment violation as reported by
                    // SandboxEnvironmentSeam; every other exception gives 1.
                    ExitCode = Foundation.Core.SandboxEnvironmentSeam.IsContainmentViolation(ex) ? 3 : 1;
                    _lblStatus!.Text = "Setup failed: " + ex.Message;
                    _lblStatus.ForeColor = AccentDanger;
                    AppendLogLine("EXCEPTION: " + ex.Message);
                    SetDetailsExpanded(true);

                    if (!ShouldSuppressModalDialogs)
                    {
                        MessageBox.Show(this, ex.Message, _displayName + " Setup Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    ReEnableInputsAfterFailure();
                });
            }
        }
        finally
        {
            // Disposed and cleared on every outcome, so a later Cancel click closes the window
            // instead of cancelling.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Restores the enabled state from the same rules used at construction, so hidden or disallowed
    /// options stay disabled after a retry becomes possible.
    /// </summary>
    private void ReEnableInputsAfterFailure()
    {
        _txtInstallDir!.Enabled = true;
        _btnBrowse!.Enabled = true;
        _txtSecondaryDir!.Enabled = _hasSecondaryPicker;
        _btnSecondaryBrowse!.Enabled = _hasSecondaryPicker;
        _rbProfileLightweight!.Enabled = !_isUninstallMode;
        _rbProfileFull!.Enabled = !_isUninstallMode;
        _rbProfileCustom!.Enabled = !_isUninstallMode;
        _chkShortcuts!.Enabled = !_isUninstallMode;
        _chkAutoStart!.Enabled = _allowAutoStart && !_isUninstallMode;
        _chkMigrateLegacy!.Enabled = _showLegacyMigration;
        _chkPurgeData!.Enabled = true;
        _btnPrimary!.Enabled = true;
    }

    /// <summary>
    /// Bound to the Cancel button and, through the form's CancelButton, to Escape. While an
    /// operation runs it only requests cancellation and the window stays open; otherwise it records
    /// failure and closes.
    /// </summary>
    private void OnCancelClicked(object? sender, EventArgs e)
    {
        if (_cts is not null)
        {
            _cts.Cancel();
            return;
        }
        ExitCode = 1;
        Close();
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke. Lines
    /// logged before the log box exists are dropped.
    /// </summary>
    public void AppendLogLine(string line)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(AppendLogLine), line);
            return;
        }

        // Local time, hours to seconds, prefixed to each line.
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        if (_txtLog is not null)
        {
            _txtLog.AppendText($"[{timestamp}] {line}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// The full engine resolves the executable; otherwise the theme's file name is used, falling
    /// back to the display name plus ".exe" inside the install directory.
    /// </summary>
    private void TryLaunchInstalledApplication(string installDir)
    {
        try
        {
            var exePath = _fullEngine is not null
                ? _fullEngine.ResolveInstalledExecutablePath(installDir)
                : Path.Combine(installDir, _coreEngine?.Theme.ExecutableFileName ?? $"{_displayName}.exe");

            // A missing executable is skipped silently, so Finish still closes the wizard.
            if (!File.Exists(exePath))
            {
                return;
            }

            // Route the launch path through the sandbox path assertion whenever
            // the active exec session is sandboxed.
            var sandbox = _ctx?.IsSandboxActive == true
                ? _ctx.Sandbox
                : _coreEngine?.IsSandboxActive == true
                    ? _coreEngine.Sandbox
                    : (SandboxResolution?)null;
            if (sandbox is { } s)
            {
                exePath = SandboxEnvironmentSeam.AssertSandboxPathIfActive(exePath, s);
            }

            // Shell execute starts the program as a separate process with the install directory as
            // its working directory.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = installDir,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch
        {
            // Suppress runtime launch failures to ensure finish wizard completion isn't blocked
        }
    }

    /// <summary>
    /// Disposes the token source and tooltip controller, which are not part of the form's control
    /// tree.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts?.Dispose();
            _cts = null;
            _wizardToolTip?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The title-bar call needs a window handle, so it runs once the handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        InstallerWizardControls.EnableDarkTitleBar(Handle);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        UpdateLayoutBounds();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        UpdateLayoutBounds();
    }

    /// <summary>
    /// Modal message boxes are skipped when host mutations are suppressed, the core engine is in
    /// stage-1 isolation, FOUNDATION_SUPPRESS_MODALS is truthy, or the process is not interactive.
    /// </summary>
    private bool ShouldSuppressModalDialogs
    {
        get
        {
            var suppress = _ctx?.ShouldSuppressHostMutations == true || _coreEngine?.IsStage1Isolated == true;
            return suppress ||
                IsTruthyEnvFlag("FOUNDATION_SUPPRESS_MODALS") ||
                !Environment.UserInteractive;
        }
    }

    /// <summary>
    /// After trimming, only "1", "true" and "yes" (any case) count as set; "on", "2" or an unset
    /// variable give false.
    /// </summary>
    private static bool IsTruthyEnvFlag(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        return normalized.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops the action if the form is disposed or disposing. Off the UI thread the action is
    /// posted and runs later; on it, it runs at once.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }
    }

    private void InitializeSecondaryDestinationControls(string? initialSecondaryDir)
    {
        // Labels and defaults fall back when there are no picker options, which happens in the
        // core constructor when only a directory was given.
        var secondaryLabel = _secondaryPickerOptions?.Label ?? "Companion Directory:";
        var secondaryDefault = initialSecondaryDir ?? _secondaryPickerOptions?.DefaultPath ?? string.Empty;

        _lblSecondaryDirHeader = InstallerWizardControls.CreateSectionLabel(secondaryLabel, new Point(22, 150));
        _lblSecondaryDirHeader.Visible = _hasSecondaryPicker;

        _txtSecondaryDir = InstallerWizardControls.CreateDarkPathTextBox(secondaryDefault, new Point(22, 172), 502);
        _txtSecondaryDir.PlaceholderText = _secondaryPickerOptions?.Placeholder ?? string.Empty;
        _txtSecondaryDir.Visible = _hasSecondaryPicker;

        _btnSecondaryBrowse = InstallerWizardControls.CreateFlatButton(
            "Browse...",
            new Point(532, 170),
            new Size(96, 29),
            _bgCard,
            _textPrimary,
            _borderSubtle);
        _btnSecondaryBrowse.Visible = _hasSecondaryPicker;
        _btnSecondaryBrowse.Click += OnSecondaryBrowseClicked;
    }

    /// <summary>
    /// Builds the options card, status, progress, log and footer, registers tooltips, then adds
    /// everything to the form in the order docking needs.
    /// </summary>
    private void InitializeOptionsAndFooterControls(
        bool initialCreateShortcuts,
        bool initialAutoStart,
        bool initialLaunchAfter,
        bool initialPurgeData,
        string? initialProfileId,
        bool initialMigrateLegacy)
    {
        _optionsPanel = new Panel
        {
            Location = new Point(22, _hasSecondaryPicker ? 212 : 154),
            Size = new Size(606, 152),
            BackColor = _bgCard,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        var optionsTitle = new Label
        {
            Text = _isUninstallMode ? "Uninstall Options" : "Installation Profile & Options",
            Font = new Font("Segoe UI Semibold", 8.75f, FontStyle.Bold),
            ForeColor = TextMuted,
            AutoSize = true,
            Location = new Point(16, 10)
        };

        var hasLightweight = _supportedProfiles.Contains("lightweight", StringComparer.OrdinalIgnoreCase);
        var hasFull = _supportedProfiles.Contains("full", StringComparer.OrdinalIgnoreCase);
        var hasCustom = _supportedProfiles.Contains("custom", StringComparer.OrdinalIgnoreCase);
        // Matches the requested profile against the supported list without case; an unknown
        // request falls back to the first supported profile. For example, "FULL" with
        // ["lightweight", "full"] selects "full".
        var normalizedSelection = _supportedProfiles.FirstOrDefault(p => string.Equals(p, initialProfileId, StringComparison.OrdinalIgnoreCase))
            ?? _supportedProfiles.FirstOrDefault()
            ?? "lightweight";
        // A flag is true only for a supported profile, so at most one radio starts checked; all
        // three share the options panel, which makes them mutually exclusive.
        var isCustomSelected = hasCustom && string.Equals(normalizedSelection, "custom", StringComparison.OrdinalIgnoreCase);
        var isFullSelected = hasFull && string.Equals(normalizedSelection, "full", StringComparison.OrdinalIgnoreCase);
        var isLightSelected = hasLightweight && string.Equals(normalizedSelection, "lightweight", StringComparison.OrdinalIgnoreCase);

        _lblProfileHeader = new Label
        {
            Text = "Profile:",
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            ForeColor = _textPrimary,
            AutoSize = true,
            Location = new Point(16, 34),
            Visible = !_isUninstallMode
        };

        _rbProfileLightweight = InstallerWizardControls.CreateDarkRadioButton(
            "Lightweight (Core)",
            82,
            32,
            isLightSelected,
            _textPrimary);
        _rbProfileLightweight.Visible = !_isUninstallMode && hasLightweight;

        _rbProfileFull = InstallerWizardControls.CreateDarkRadioButton(
            "Full (All Components)",
            228,
            32,
            isFullSelected,
            _textPrimary);
        _rbProfileFull.Visible = !_isUninstallMode && hasFull;

        _rbProfileCustom = InstallerWizardControls.CreateDarkRadioButton(
            "Custom",
            394,
            32,
            isCustomSelected,
            _textPrimary);
        _rbProfileCustom.Visible = !_isUninstallMode && hasCustom;

        // Rows stack from y 62, adding 26 for each visible row. Install mode with auto-start
        // allowed and migration shown gives rows at 62, 88, 114 and 140, leaving optY at 166.
        int optY = 62;
        _chkShortcuts = new CheckBox
        {
            Text = "Create Desktop and Start Menu shortcuts for " + _displayName,
            Checked = initialCreateShortcuts,
            AutoSize = true,
            ForeColor = _textPrimary,
            Location = new Point(16, optY),
            Visible = !_isUninstallMode
        };
        if (!_isUninstallMode)
        {
            optY += 26;
        }

        _chkAutoStart = new CheckBox
        {
            Text = "Add " + _displayName + " shortcut to Windows Startup folder",
            Checked = _allowAutoStart && initialAutoStart,
            Enabled = !_isUninstallMode && _allowAutoStart,
            AutoSize = true,
            ForeColor = _textPrimary,
            Location = new Point(16, optY),
            Visible = !_isUninstallMode && _allowAutoStart
        };
        if (!_isUninstallMode && _allowAutoStart)
        {
            optY += 26;
        }

        _chkLaunchAfter = new CheckBox
        {
            Text = "Launch " + _displayName + " immediately after setup completes",
            Checked = initialLaunchAfter,
            AutoSize = true,
            ForeColor = _textPrimary,
            Location = new Point(16, optY),
            Visible = !_isUninstallMode
        };
        if (!_isUninstallMode)
        {
            optY += 26;
        }

        _chkMigrateLegacy = InstallerWizardControls.CreateDarkCheckBox(
            "Migrate legacy <PROGRAMS_ROOT>\\ installation (opt-in)",
            16,
            optY,
            initialMigrateLegacy,
            _textPrimary);
        _chkMigrateLegacy.Visible = _showLegacyMigration;
        if (_showLegacyMigration)
        {
            optY += 26;
        }

        // Shown only when uninstalling, at y 48 where the profile row would otherwise sit.
        _chkPurgeData = new CheckBox
        {
            Text = "Also delete user saves, settings.json, logs\\, and backups\\ (Purge all data)",
            Checked = initialPurgeData,
            AutoSize = true,
            ForeColor = AccentDanger,
            Font = new Font("Segoe UI Semibold", 9.25f, FontStyle.Bold),
            Location = new Point(16, 48),
            Visible = _isUninstallMode
        };

        // Uninstall mode uses a fixed 128; install mode uses optY plus 12 with a 128 minimum, so
        // the example above gives 178.
        _optionsPanel.Height = _isUninstallMode ? 128 : Math.Max(128, optY + 12);

        _optionsPanel.Controls.Add(optionsTitle);
        _optionsPanel.Controls.Add(_lblProfileHeader);
        _optionsPanel.Controls.Add(_rbProfileLightweight);
        _optionsPanel.Controls.Add(_rbProfileFull);
        _optionsPanel.Controls.Add(_rbProfileCustom);
        _optionsPanel.Controls.Add(_chkShortcuts);
        _optionsPanel.Controls.Add(_chkAutoStart);
        _optionsPanel.Controls.Add(_chkLaunchAfter);
        _optionsPanel.Controls.Add(_chkMigrateLegacy);
        _optionsPanel.Controls.Add(_chkPurgeData);

        // Location and width here are provisional; UpdateLayoutBounds places the status block
        // below the options card.
        _lblStatus = new Label
        {
            Text = _isUninstallMode
                ? "Ready to uninstall " + _displayName + "."
                : "Ready to install or upgrade " + _displayName + ".",
            AutoSize = false,
            AutoEllipsis = !string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase),
            Location = new Point(22, 294),
            Size = new Size(606, string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase) ? 38 : 22),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(22, 318),
            Size = new Size(606, 18),
            Style = ProgressBarStyle.Blocks,
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        _btnToggleDetails = new Button
        {
            Text = "[>] Show Details",
            Location = new Point(22, 342),
            Size = new Size(132, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = _bgPrimary,
            ForeColor = _accentColor,
            Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };
        _btnToggleDetails.FlatAppearance.BorderSize = 0;
        // Flips the log drawer, which also resizes the window through SetDetailsExpanded.
        _btnToggleDetails.Click += (_, _) => SetDetailsExpanded(!_isDetailsExpanded);

        // Hidden until the drawer is expanded; its fixed 102-pixel height is what the 110-pixel
        // expansion makes room for.
        _txtLog = new TextBox
        {
            Location = new Point(22, 372),
            Size = new Size(606, 102),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = BgInput,
            ForeColor = TextMuted,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 8.5f, FontStyle.Regular),
            Visible = false,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };

        _footerPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Size = new Size(DefaultClientWidth, 56),
            BackColor = _bgCard,
            Padding = new Padding(22, 10, 22, 10)
        };

        _btnCancel = new Button
        {
            Text = _buttonOverrides?.CancelText ?? "Cancel",
            Size = new Size(104, 34),
            Location = new Point(376, 11),
            FlatStyle = FlatStyle.Flat,
            BackColor = _bgPrimary,
            ForeColor = _textPrimary,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };
        _btnCancel.FlatAppearance.BorderColor = _borderSubtle;
        _btnCancel.Click += OnCancelClicked;

        _btnPrimary = new Button
        {
            Text = _isUninstallMode ? (_buttonOverrides?.UninstallText ?? "Uninstall") : (_buttonOverrides?.InstallText ?? "Install Now"),
            Size = new Size(138, 34),
            Location = new Point(490, 11),
            FlatStyle = FlatStyle.Flat,
            BackColor = _isUninstallMode ? AccentDanger : _accentColor,
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left | AnchorStyles.Top
        };
        _btnPrimary.FlatAppearance.BorderSize = 0;
        // Exceptions from the operation are caught inside OnPrimaryActionClickedAsync, so this
        // async handler does not surface them.
        _btnPrimary.Click += async (_, _) => await OnPrimaryActionClickedAsync();

        _wizardToolTip = InstallerWizardControls.CreateDarkTooltipController();
        // Tooltip keys from the manifest or theme are matched without case to these controls; keys
        // not in the map get no tooltip.
        InstallerWizardControls.ApplyTooltips(
            _wizardToolTip,
            _tooltips,
            new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase)
            {
                { "installDir", _txtInstallDir! },
                { "secondaryDir", _txtSecondaryDir! },
                { "profile", _lblProfileHeader },
                { "shortcuts", _chkShortcuts },
                { "autoStart", _chkAutoStart },
                { "launchAfter", _chkLaunchAfter },
                { "migrateLegacy", _chkMigrateLegacy },
                { "primaryButton", _btnPrimary! },
                { "cancelButton", _btnCancel! },
                { "detailsToggle", _btnToggleDetails! }
            });

        _footerPanel.Controls.Add(_btnCancel);
        _footerPanel.Controls.Add(_btnPrimary);
        _footerPanel.Resize += (_, _) => UpdateLayoutBounds();

        // The fill body panel is added first and the header and footer last, so the docked top and
        // bottom panels claim their space and the body fills the rest.
        Controls.Add(_bodyPanel);
        Controls.Add(_lblDirHeader);
        Controls.Add(_txtInstallDir);
        Controls.Add(_btnBrowse);
        Controls.Add(_lblSecondaryDirHeader);
        Controls.Add(_txtSecondaryDir);
        Controls.Add(_btnSecondaryBrowse);
        Controls.Add(_optionsPanel);
        Controls.Add(_lblStatus);
        Controls.Add(_progressBar);
        Controls.Add(_btnToggleDetails);
        Controls.Add(_txtLog);
        Controls.Add(_footerPanel);
        Controls.Add(_headerPanel);

        // The body panel was added first and so sits at the front of the z-order; bringing these
        // controls forward keeps it from covering them.
        _lblDirHeader!.BringToFront();
        _txtInstallDir!.BringToFront();
        _btnBrowse!.BringToFront();
        _lblSecondaryDirHeader!.BringToFront();
        _txtSecondaryDir!.BringToFront();
        _btnSecondaryBrowse!.BringToFront();
        _optionsPanel.BringToFront();
        _lblStatus!.BringToFront();
        _progressBar!.BringToFront();
        _btnToggleDetails!.BringToFront();
        _txtLog!.BringToFront();

        // Enter triggers the primary action; base.CancelButton is used because this class's own
        // CancelButton property hides the Form one.
        AcceptButton = _btnPrimary;
        base.CancelButton = _btnCancel;
    }

    /// <summary>
    /// Same behavior as ToggleDetails; both flip the drawer.
    /// </summary>
    public void ToggleDetailsDrawer()
    {
        SetDetailsExpanded(!_isDetailsExpanded);
    }

    public void ToggleDetails()
    {
        SetDetailsExpanded(!_isDetailsExpanded);
    }

    /// <summary>
    /// Derives the window height from the options card. For example, no secondary row, a 178-pixel
    /// card and single-line mode give 154 + 178 + 12 + 78 = 422 for the log top, collapsed max(434,
    /// 486) = 486, and expanded 596.
    /// </summary>
    private int ComputeTargetClientHeight(bool expanded)
    {
        var modeExtra = string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase) ? 16 : 0;
        var optionsTop = _hasSecondaryPicker ? 212 : 154;
        var logOffset = optionsTop + _optionsPanel!.Height + 12 + 78 + modeExtra;
        var collapsed = Math.Max(CollapsedClientHeight, logOffset + 64);
        if (!expanded)
        {
            return collapsed;
        }

        return collapsed + 110;
    }

    public void SetDetailsExpanded(bool expanded)
    {
        _isDetailsExpanded = expanded;
        _txtLog!.Visible = expanded;
        _btnToggleDetails!.Text = expanded ? "[v] Hide Details" : "[>] Show Details";
        // Keeps the current width and changes only the height; the following layout pass then
        // places the log and footer.
        ClientSize = new Size(ClientSize.Width > 0 ? ClientSize.Width : DefaultClientWidth, ComputeTargetClientHeight(expanded));
        UpdateLayoutBounds();
    }

    /// <summary>
    /// Lays everything out from the current width and the options card height, then corrects the
    /// window height. Setting ClientSize raises OnResize and calls this again, but the second pass
    /// finds the height already correct and does not resize.
    /// </summary>
    public void UpdateLayoutBounds()
    {
        if (!_controlsInitialized)
        {
            return;
        }

        var formWidth = ClientSize.Width > 0 ? ClientSize.Width : DefaultClientWidth;
        const int margin = 22;
        var headerWidth = _headerPanel!.ClientSize.Width > 0 ? _headerPanel.ClientSize.Width : formWidth;
        // Falls back to the current width, then to 128, while the badge has no measured size yet.
        var badgeWidth = _lblModeBadge!.PreferredWidth > 0 ? _lblModeBadge.PreferredWidth : (_lblModeBadge.Width > 0 ? _lblModeBadge.Width : 128);

        // Right-aligns the badge inside the header, but never to the left of the 22-pixel margin.
        _lblModeBadge.Location = new Point(Math.Max(margin, headerWidth - margin - badgeWidth), 16);

        // Title and subtitle stop 12 pixels short of the badge, with a 40-pixel minimum so a very
        // narrow form still shows some text.
        var titleWidth = Math.Max(40, _lblModeBadge.Left - 12 - _lblTitle!.Left);
        var titleLineHeight = Math.Max(28, TextRenderer.MeasureText("Mg", _lblTitle.Font).Height + 4);
        _lblTitle.Size = new Size(titleWidth, titleLineHeight);

        var subWidth = Math.Max(40, _lblModeBadge.Left - 12 - _lblSub!.Left);
        var subLineHeight = Math.Max(20, TextRenderer.MeasureText("Mg", _lblSub.Font).Height + 4);
        var subHeight = subLineHeight * (string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
        _lblSub.Size = new Size(subWidth, subHeight);

        var usableWidth = Math.Max(200, formWidth - margin * 2);

        // The browse button hugs the right margin, and the text box stretches to 8 pixels before
        // it, never narrower than 120.
        _btnBrowse!.Location = new Point(formWidth - margin - _btnBrowse.Width, 112);
        _txtInstallDir!.Location = new Point(margin, 114);
        _txtInstallDir.Width = Math.Max(120, _btnBrowse.Left - 8 - margin);

        if (_hasSecondaryPicker)
        {
            _lblSecondaryDirHeader!.Location = new Point(margin, 150);
            _btnSecondaryBrowse!.Location = new Point(formWidth - margin - _btnSecondaryBrowse.Width, 170);
            _txtSecondaryDir!.Location = new Point(margin, 172);
            _txtSecondaryDir.Width = Math.Max(120, _btnSecondaryBrowse.Left - 8 - margin);
        }

        var dynamicOptionsTop = _hasSecondaryPicker ? 212 : 154;
        _optionsPanel!.Location = new Point(margin, dynamicOptionsTop);
        _optionsPanel.Width = usableWidth;

        var modeExtra = string.Equals(_layoutMode, "multi-line", StringComparison.OrdinalIgnoreCase) ? 16 : 0;
        // The status label sits 12 pixels below the options card; the progress bar, toggle and log
        // follow at offsets 24, 48 and 78, each shifted 16 more in multi-line mode.
        var dynamicStatusTop = dynamicOptionsTop + _optionsPanel.Height + 12;
        _lblStatus!.Location = new Point(margin, dynamicStatusTop);
        _lblStatus.Width = usableWidth;
        _progressBar!.Location = new Point(margin, dynamicStatusTop + 24 + modeExtra);
        _progressBar.Width = usableWidth;
        _btnToggleDetails!.Location = new Point(margin, dynamicStatusTop + 48 + modeExtra);
        _txtLog!.Location = new Point(margin, dynamicStatusTop + 78 + modeExtra);
        _txtLog.Size = new Size(usableWidth, 102);

        // Same formula as SetDetailsExpanded, so window resizes and option changes keep the height
        // consistent with the drawer state.
        var targetClientHeight = ComputeTargetClientHeight(_isDetailsExpanded);
        if (ClientSize.Height != targetClientHeight)
        {
            ClientSize = new Size(formWidth, targetClientHeight);
        }

        var footerWidth = _footerPanel!.ClientSize.Width > 0 ? _footerPanel.ClientSize.Width : formWidth;
        var footerHeight = _footerPanel.ClientSize.Height > 0 ? _footerPanel.ClientSize.Height : 56;
        // Centers the buttons vertically in the footer: a 56-pixel footer and a 34-pixel button
        // give y 11.
        var buttonY = Math.Max(6, (footerHeight - _btnPrimary!.Height) / 2);

        // The primary button is right-aligned, and Cancel sits 10 pixels to its left; both are
        // clamped to the left margin.
        _btnPrimary.Location = new Point(
            Math.Max(margin, footerWidth - margin - _btnPrimary.Width),
            buttonY);
        _btnCancel!.Location = new Point(
            Math.Max(margin, _btnPrimary.Left - 10 - _btnCancel.Width),
            buttonY);
    }

    /// <summary>
    /// Shared palette from InstallerWizardControls; TextPrimary and BorderSubtle also serve as
    /// fallbacks when the brand hex strings fail to parse.
    /// </summary>
    private static readonly Color BgInput = InstallerWizardControls.BgInput;
    private static readonly Color BorderSubtle = InstallerWizardControls.BorderSubtle;
    private static readonly Color TextPrimary = InstallerWizardControls.TextPrimary;
    private static readonly Color TextMuted = InstallerWizardControls.TextMuted;
    private static readonly Color AccentEmerald = InstallerWizardControls.AccentEmerald;
    private static readonly Color AccentDanger = InstallerWizardControls.AccentDanger;
}
