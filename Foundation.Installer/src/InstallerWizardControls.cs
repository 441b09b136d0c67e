/*
 * Builds dark-themed WinForms controls for an installer wizard from one shared palette, and loads
 * images and icons from disk or from embedded resources. Each factory returns a new control with
 * fixed fonts and colors, not yet added to any parent; the caller places it on a form and may
 * override some foreground colors. ApplyTooltips matches a key-to-control map against tooltip
 * markup by key, so both dictionaries must use the same keys. The image and icon loaders try a
 * file path first, then a manifest resource, and return null instead of throwing.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace Foundation.Installer;

public static class InstallerWizardControls
{
    /// <summary>
    /// Attribute id passed as the second argument to DwmSetWindowAttribute; its value is read
    /// through a reference to an int.
    /// </summary>
    private const int DwmUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    public static void EnableDarkTitleBar(IntPtr hwnd)
    {
        // A zero handle means the window has no native handle yet, so the call is skipped rather
        // than made against no window.
        if (hwnd == IntPtr.Zero) return;
        // The HRESULT is ignored and any exception, such as the DLL or entry point being
        // unavailable, is swallowed, so the title bar just stays in its default look.
        try
        {
            // The attribute takes a 4-byte boolean by reference, so it needs a local variable set
            // to 1 rather than a constant; the size passed is sizeof(int).
            var dark = 1;
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
        }
        catch { }
    }

    // Unified Foundation palette constants reused by wizard controls.
    public static readonly Color TextPrimary = Color.FromArgb(236, 240, 248);
    public static readonly Color TextMuted = Color.FromArgb(148, 163, 184);
    public static readonly Color BgInput = Color.FromArgb(17, 21, 29);
    public static readonly Color BorderSubtle = Color.FromArgb(42, 51, 68);
    public static readonly Color AccentEmerald = Color.FromArgb(16, 185, 129);
    public static readonly Color AccentDanger = Color.FromArgb(239, 68, 68);

    public static Color ParseHexColor(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        // TrimStart removes every leading '#', so "#1E90FF" and "##1E90FF" both become "1E90FF".
        var v = hex.Trim().TrimStart('#');
        // Only exactly six hex digits are accepted. For "1E90FF", r = 0x1E = 30, g = 0x90 = 144
        // and b = 0xFF = 255. A three-digit form like "abc", or an eight-digit form with alpha,
        // falls through to the fallback.
        if (v.Length == 6 &&
            int.TryParse(v[..2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var r) &&
            int.TryParse(v.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var g) &&
            int.TryParse(v.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b))
        {
            // The three-argument overload always gives a fully opaque color.
            return Color.FromArgb(r, g, b);
        }

        return fallback;
    }

    public static CheckBox CreateDarkCheckBox(string text, int x, int y, bool isChecked, Color? foreColor = null)
    {
        var cb = new CheckBox
        {
            Text = text,
            Checked = isChecked,
            AutoSize = true,
            Location = new Point(x, y),
            ForeColor = foreColor ?? TextPrimary,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        return cb;
    }

    public static RadioButton CreateDarkRadioButton(string text, int x, int y, bool isChecked, Color? foreColor = null)
    {
        var rb = new RadioButton
        {
            Text = text,
            Checked = isChecked,
            AutoSize = true,
            Location = new Point(x, y),
            ForeColor = foreColor ?? TextPrimary,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.0f, FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        return rb;
    }

    public static TextBox CreateDarkPathTextBox(string text, Point location, int width)
    {
        var tb = new TextBox
        {
            Text = text,
            Location = location,
            Width = width,
            Height = 29,
            BackColor = BgInput,
            ForeColor = TextPrimary,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5f, FontStyle.Regular),
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        return tb;
    }

    public static Label CreateSectionLabel(string text, Point location, Color? foreColor = null)
    {
        var label = new Label
        {
            Text = text,
            ForeColor = foreColor ?? TextPrimary,
            Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
            AutoSize = true,
            Location = location
        };
        return label;
    }

    public static Button CreateFlatButton(string text, Point location, Size size, Color backColor, Color foreColor, Color? borderColor = null, bool bold = false)
    {
        var btn = new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = foreColor,
            Font = new Font(bold ? "Segoe UI Semibold" : "Segoe UI", 9.25f, bold ? FontStyle.Bold : FontStyle.Regular),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        // With no border color the border is hidden (size 0); when a color is given, a 1-pixel
        // border in that color is drawn.
        btn.FlatAppearance.BorderSize = borderColor is null ? 0 : 1;
        if (borderColor is not null)
        {
            btn.FlatAppearance.BorderColor = borderColor.Value;
        }
        return btn;
    }

    public static TextBox CreateDarkLogTextBox(Point location, Size size)
    {
        // The log box starts hidden and read-only, so the caller must set Visible before output
        // shows; text is added in code, not typed by the user.
        var tb = new TextBox
        {
            Location = location,
            Size = size,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = BgInput,
            ForeColor = TextMuted,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 8.5f, FontStyle.Regular),
            Visible = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        return tb;
    }

    public static ToolTip CreateDarkTooltipController()
    {
        // Delays are in milliseconds: a tip appears after 300, disappears after 8000, and
        // reappears 100 after moving to another control. ShowAlways lets tips show even when the
        // form is not active.
        return new ToolTip
        {
            AutoPopDelay = 8000,
            InitialDelay = 300,
            ReshowDelay = 100,
            ShowAlways = true
        };
    }

    public static void ApplyTooltips(ToolTip controller, IReadOnlyDictionary<string, InstallerMarkupTooltip> tooltips, IReadOnlyDictionary<string, Control> controlMap)
    {
        if (tooltips == null || tooltips.Count == 0) return;

        // Controls with no matching key, or whose formatted text is blank, keep whatever tooltip
        // they already had. Key matching follows the tooltip dictionary's own comparer.
        foreach (var map in controlMap)
        {
            if (tooltips.TryGetValue(map.Key, out var ttd))
            {
                var derivedTip = ttd.FormatTwoLine();
                if (!string.IsNullOrWhiteSpace(derivedTip))
                {
                    controller.SetToolTip(map.Value, derivedTip);
                }
            }
        }
    }

    public static Image? TryLoadImage(string pathOrResource, Assembly? assembly)
    {
        if (string.IsNullOrWhiteSpace(pathOrResource)) return null;
        var trimmed = pathOrResource.Trim();

        try
        {
            // Relative paths are resolved against the application's base directory, not the
            // current working directory.
            var filePath = Path.IsPathRooted(trimmed)
                ? trimmed
                : Path.Combine(AppContext.BaseDirectory, trimmed);

            if (File.Exists(filePath))
            {
                using var stream = File.OpenRead(filePath);
                using var img = Image.FromStream(stream);
                // Copying into a new Bitmap lets the stream and the temporary image be disposed
                // here, because GDI+ needs the source stream kept open for the life of an image
                // loaded from it.
                return new Bitmap(img);
            }

            if (assembly != null)
            {
                // A resource matches if its full name ends with the given text, ignoring case, so
                // "logo.png" matches a name such as "Foundation.Installer.logo.png". If several
                // names match, the first one listed wins.
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(trimmed, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(resourceName))
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using var img = Image.FromStream(stream);
                        return new Bitmap(img);
                    }
                }
            }
        }
        catch { }
        return null;
    }

    public static Icon? TryLoadIcon(string pathOrResource, Assembly? assembly)
    {
        if (string.IsNullOrWhiteSpace(pathOrResource)) return null;
        var trimmed = pathOrResource.Trim();

        try
        {
            var filePath = Path.IsPathRooted(trimmed)
                ? trimmed
                : Path.Combine(AppContext.BaseDirectory, trimmed);

            if (File.Exists(filePath))
            {
                // The icon is built straight from the path, with no intermediate stream or copy.
                return new Icon(filePath);
            }

            if (assembly != null)
            {
                var resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(trimmed, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(resourceName))
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        // The resource stream is disposed when this method returns, so the icon
                        // must already have everything it needs from the stream.
                        return new Icon(stream);
                    }
                }
            }
        }
        catch { }
        return null;
    }
}
