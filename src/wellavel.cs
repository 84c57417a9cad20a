using System;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using Excel = ExcelDataReader;

namespace wellavel {
/* The small adaptive pixel fox used in the top left of the app and in its
   window icon: ears, head, snout, a large eye and a white chest that make
   the animal readable instead of looking like a generic cookie. */
internal sealed class FoxBadge : Control {
  private readonly int logicalSize;
  /// <summary>
  /// This is loaded once and shared by every badge. A failure here surfaces as a
  /// TypeInitializationException on first use of FoxBadge.
  /// </summary>
  private static readonly Bitmap Artwork = LoadArtwork();

  public FoxBadge(int logicalSize) {
    this.logicalSize = logicalSize;
    // SupportsTransparentBackColor must be set before BackColor becomes Transparent, because
    // Windows Forms rejects a transparent back colour without it.
    SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
             ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = Color.Transparent;
    Dock = DockStyle.Fill; Margin = Padding.Empty; TabStop = false;
    AccessibleName = "Wellavel pixel fox";
    AccessibleRole = AccessibleRole.Graphic;
  }

  /* Artwork is embedded from PixelFox.png.  The clone lets the Bitmap wrapper be closed
     while the shared drawing image remains available for the control lifetime. */
  private static Bitmap LoadArtwork() {
    using (Stream stream = typeof(FoxBadge).Assembly.GetManifestResourceStream("wellavel.PixelFox.png"))
    using (Bitmap source = new Bitmap(stream)) {
      // Disposing the source also closes the stream, which a stream-backed Bitmap would need kept
      // open. The copy has no such tie.
      return new Bitmap(source);
    }
  }

  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    // The side is the logical size scaled by DPI, capped by the smaller client side. For example,
    // 32 at 144 DPI gives 48, but a 40-pixel-high client limits it to 40.
    int length = Math.Min(Math.Min(ClientSize.Width, ClientSize.Height),
                          (int)Math.Round(logicalSize * e.Graphics.DpiX / 96f));
    // A collapsed or minimized control has nothing to paint.
    if (length <= 0) return;
    // Nearest-neighbour keeps the pixel art's edges hard when scaling, and Half offset aligns
    // source pixels with device pixels.
    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
    e.Graphics.DrawImage(Artwork,
      new Rectangle((Width - length) / 2, (Height - length) / 2, length, length),
      0, 0, Artwork.Width, Artwork.Height, GraphicsUnit.Pixel);
  }
}

/* Semantic palette and control recipes.  Ordinary business actions use the
   neutral foundation; teal marks a protected job; copper marks an operation
   that creates a changed copy. */
internal static class FoxTheme {
  /// <summary>
  /// This is read on every access, so switching high contrast while the app runs affects every
  /// colour the next time it is requested.
  /// </summary>
  public static bool HighContrast { get { return SystemInformation.HighContrast; } }
  public static Color Ink { get { return HighContrast ? SystemColors.WindowText : Color.FromArgb(29, 47, 51); } }   /* 10.9:1 on canvas */
  public static Color Muted { get { return HighContrast ? SystemColors.WindowText : Color.FromArgb(83, 101, 100); } } /* 5.4:1 */
  public static Color Canvas { get { return HighContrast ? SystemColors.Control : Color.FromArgb(246, 244, 238); } }
  public static Color Surface { get { return HighContrast ? SystemColors.Window : Color.FromArgb(255, 254, 250); } }
  public static Color Line { get { return HighContrast ? SystemColors.WindowText : Color.FromArgb(225, 228, 220); } }
  public static Color Accent { get { return HighContrast ? SystemColors.Highlight : Color.FromArgb(26, 91, 87); } } /* 6.5:1 behind white */
  public static Color AccentText { get { return HighContrast ? SystemColors.HighlightText : Color.White; } }
  public static Color Selection { get { return HighContrast ? SystemColors.Highlight : Color.FromArgb(221, 238, 231); } }
  public static Color SelectionInk { get { return HighContrast ? SystemColors.HighlightText : Ink; } }            /* 9.4:1 pale row */
  public static Color Copper { get { return HighContrast ? SystemColors.HighlightText : Color.FromArgb(161, 67, 33); } } /* 5.4:1 */
  public static Color Spill { get { return HighContrast ? SystemColors.Window : Color.FromArgb(239, 247, 241); } }
  public static Color Error { get { return HighContrast ? SystemColors.WindowText : Color.FromArgb(157, 41, 58); } }

  public static void StyleButton(Button button, bool primary = false) {
    if (HighContrast) return; /* Windows' high-contrast palette remains authoritative */
    button.FlatStyle = FlatStyle.Flat;
    button.FlatAppearance.BorderColor = primary ? Accent : Line;
    button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(35, 109, 103) : Selection;
    button.UseVisualStyleBackColor = false;
    button.BackColor = primary ? Accent : Surface;
    button.ForeColor = primary ? AccentText : Ink;
  }
  /* Official WCAG relative-luminance contrast: conditional cell fills, chart
     bars and the embedded preview choose white or black by which is more
     readable, so a highlighted number never vanishes into its background. */
  public static Color InkForFill(Color fill) {
    double luminance = 0.2126 * Channel(fill.R) + 0.7152 * Channel(fill.G) + 0.0722 * Channel(fill.B);
    // 0.179 is where contrast against white equals contrast against black. Accent (26, 91, 87) has
    // luminance ≈ 0.2126·0.010 + 0.7152·0.104 + 0.0722·0.084 ≈ 0.082, so it gets white text.
    return luminance < 0.179 ? Color.White : Color.Black;
  }
  private static double Channel(byte channel) {
    double value = channel / 255d;
    // sRGB linearisation: a linear segment below 0.04045 and a 2.4 power curve above it.
    return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
  }
}

/* Routine toolbar buttons stay quiet until state matters: hover, keyboard
   focus and checked states use the theme's surface/accent vocabulary, while the
   Modules switcher keeps its permanent border as a recognisable drop-down. */
internal sealed class FoxToolbarRenderer : ToolStripProfessionalRenderer {
  public FoxToolbarRenderer() : base(new FoxToolbarColors()) { RoundedEdges = false; }

  protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) {
    // This assumes every item routed here is a ToolStripButton; any other item type throws
    // InvalidCastException.
    ToolStripButton button = (ToolStripButton)e.Item;
    bool modeSwitcher = button.Name == "OpenCommands";
    // Idle ordinary buttons paint nothing, so the strip's own background shows through.
    if (!modeSwitcher && !button.Selected && !button.Pressed && !button.Checked) return;
    Color fill = button.Selected || button.Pressed || button.Checked ? FoxTheme.Selection : FoxTheme.Surface;
    /* Draw the pill in the toolstrip's own coordinate space rather than through Graphics.Clear:
       keyboard focus markers and GDI+ alpha can otherwise leave a one-pixel border ghost
       behind when the control is resized. */
    Rectangle area = new Rectangle(1, 2, button.Width - 2, button.Height - 4);
    // The corner arcs are 10 pixels across; a smaller area would make opposite arcs overlap.
    if (area.Width < 10 || area.Height < 10) return;
    using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath()) {
      path.AddArc(area.Left, area.Top, 10, 10, 180, 90);
      path.AddArc(area.Right - 10, area.Top, 10, 10, 270, 90);
      path.AddArc(area.Right - 10, area.Bottom - 10, 10, 10, 0, 90);
      path.AddArc(area.Left, area.Bottom - 10, 10, 10, 90, 90);
      path.CloseFigure();
      Graphics g = e.Graphics;
      var previous = g.SmoothingMode;
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
      if (modeSwitcher) {
        using (var pen = new Pen(FoxTheme.Accent)) g.DrawPath(pen, path);
      } else if (button.Selected && button.GetCurrentParent() != null && button.GetCurrentParent().ContainsFocus) {
        using (var pen = new Pen(FoxTheme.Accent)) g.DrawPath(pen, path);
      }
      // The Graphics is shared with the rest of the strip's painting, so the previous smoothing
      // mode is put back.
      g.SmoothingMode = previous;
    }
  }

  private sealed class FoxToolbarColors : ProfessionalColorTable {
    public override Color ToolStripGradientBegin { get { return FoxTheme.Surface; } }
    public override Color ToolStripGradientMiddle { get { return FoxTheme.Surface; } }
    public override Color ToolStripGradientEnd { get { return FoxTheme.Surface; } }
    public override Color ToolStripBorder { get { return FoxTheme.Line; } }
    public override Color ToolStripDropDownBackground { get { return FoxTheme.Surface; } }
    public override Color ButtonSelectedGradientBegin { get { return FoxTheme.Selection; } }
    public override Color ButtonSelectedGradientEnd { get { return FoxTheme.Selection; } }
    public override Color ButtonSelectedBorder { get { return FoxTheme.Accent; } }
    public override Color ButtonPressedGradientBegin { get { return FoxTheme.Selection; } }
    public override Color ButtonPressedGradientEnd { get { return FoxTheme.Selection; } }
    public override Color MenuItemSelected { get { return FoxTheme.Selection; } }
    public override Color MenuItemBorder { get { return FoxTheme.Accent; } }
    public override Color MenuBorder { get { return FoxTheme.Line; } }
    public override Color MenuItemSelectedGradientBegin { get { return FoxTheme.Selection; } }
    public override Color MenuItemSelectedGradientEnd { get { return FoxTheme.Selection; } }
    public override Color MenuItemPressedGradientBegin { get { return FoxTheme.Selection; } }
    public override Color MenuItemPressedGradientEnd { get { return FoxTheme.Selection; } }
    public override Color ImageMarginGradientBegin { get { return FoxTheme.Canvas; } }
    public override Color ImageMarginGradientMiddle { get { return FoxTheme.Canvas; } }
    public override Color ImageMarginGradientEnd { get { return FoxTheme.Canvas; } }
    public override Color SeparatorDark { get { return FoxTheme.Line; } }
    public override Color SeparatorLight { get { return FoxTheme.Surface; } }
  }
}

/* CSV-only automation. The document is the order; a recipe remembers the source folder, date
   format and optional lookup file / column name that cannot be encoded in the formulas. */
public sealed class ImportRecipe {
  public string Folder { get; set; }
  public string Dates { get; set; }
  public string Lookup { get; set; }
  public string Key { get; set; }
  internal bool Valid() {
    // Folder must be rooted. Dates may be empty but not null. Lookup and Key are either both empty
    // or both set, and a set Lookup must be rooted.
    return !string.IsNullOrEmpty(Folder) && Folder.Length <= 2048 && Path.IsPathRooted(Folder) &&
           Dates != null && Dates.Length <= 2048 && Lookup != null && Lookup.Length <= 2048 &&
           Key != null && Key.Length <= 200 && (Lookup.Length == 0 ? Key.Length == 0 : Path.IsPathRooted(Lookup) && Key.Length > 0);
  }
  /// <summary>
  /// Every member is an immutable string, so a shallow clone gives an independent recipe.
  /// </summary>
  internal ImportRecipe Copy() { return (ImportRecipe)MemberwiseClone(); }
}

/* Tiny vector flags for the language switcher. Windows' Segoe UI Emoji font does not
   provide the regional-indicator pairs used by flags, so these orthographic
   country signs are drawn locally instead of relying on the user's font. */
internal static class LanguageFlags {
  /// <summary>
  /// Get indexes this fixed order (de, en, es, hi, el). An index outside 0–4 throws
  /// IndexOutOfRangeException.
  /// </summary>
  private static readonly Image[] Images = new Image[] {
    Create("de"), Create("en"), Create("es"), Create("hi"), Create("el")
  };
  internal static Image Get(int index) { return Images[index]; }

  private static Image Create(string code) {
    // 36×24 keeps a 3:2 shape for every flag.
    Bitmap image = new Bitmap(36, 24);
    using (Graphics g = Graphics.FromImage(image)) {
      if (code == "de") {
        Fill(g, Color.FromArgb(22, 22, 22), 0, 0, 36, 8);
        Fill(g, Color.FromArgb(205, 0, 0), 0, 8, 36, 8);
        Fill(g, Color.FromArgb(255, 206, 0), 0, 16, 36, 8);
      } else if (code == "en") {
        g.Clear(Color.FromArgb(12, 31, 98));
        using (Pen shadow = new Pen(Color.White, 5))
        using (Pen red = new Pen(Color.FromArgb(200, 16, 46), 2)) {
          // Wide white diagonals are drawn first; the thin red ones, shifted one pixel down, sit
          // on top of them.
          g.DrawLine(shadow, 0, 0, 36, 24); g.DrawLine(shadow, 0, 24, 36, 0);
          g.DrawLine(red, 0, 1, 36, 25); g.DrawLine(red, 0, 25, 36, 1);
        }
        // The white cross is 8 pixels wide and the red one 4, leaving a 2-pixel white edge on each
        // side.
        Fill(g, Color.White, 14, 0, 8, 24); Fill(g, Color.White, 0, 8, 36, 8);
        Fill(g, Color.FromArgb(200, 16, 46), 16, 0, 4, 24); Fill(g, Color.FromArgb(200, 16, 46), 0, 10, 36, 4);
      } else if (code == "es") {
        g.Clear(Color.FromArgb(170, 21, 27));
        Fill(g, Color.FromArgb(241, 191, 0), 0, 6, 36, 12);
      } else if (code == "hi") {
        Fill(g, Color.FromArgb(255, 153, 51), 0, 0, 36, 8);
        Fill(g, Color.White, 0, 8, 36, 8);
        Fill(g, Color.FromArgb(19, 136, 8), 0, 16, 36, 8);
        using (Pen pen = new Pen(Color.FromArgb(0, 0, 128), .6f)) {
          g.DrawEllipse(pen, 14.5f, 8.5f, 7, 7);
          // There are 24 spokes at π/12 (15°) apart. Their radius of 3.2 stays inside the 3.5
          // circle centred at (18, 12).
          for (int i = 0; i < 24; i++) {
            double a = i * Math.PI / 12;
            g.DrawLine(pen, 18, 12, 18 + 3.2f * (float)Math.Cos(a), 12 + 3.2f * (float)Math.Sin(a));
          }
        }
      } else {
        Color blue = Color.FromArgb(13, 94, 175);
        g.Clear(Color.White);
        // The flag has nine stripes of 24/9 ≈ 2.67 pixels. Even indices 0–8 paint five blue
        // stripes, so both the top and bottom stripes are blue.
        for (int i = 0; i < 9; i += 2) Fill(g, blue, 0, i * 24f / 9, 36, 24f / 9);
        // The canton spans five stripes (≈ 13.33). Its cross bar is one stripe wide and starts at
        // 5.33, which centres it.
        Fill(g, blue, 0, 0, 13.33f, 13.33f);
        Fill(g, Color.White, 5.33f, 0, 2.67f, 13.33f);
        Fill(g, Color.White, 0, 5.33f, 13.33f, 2.67f);
      }
      // The outline is 35×23 because DrawRectangle covers width + 1 pixels. The alpha-60 black
      // gives a faint edge on light flags.
      using (Pen border = new Pen(Color.FromArgb(60, Color.Black))) g.DrawRectangle(border, 0, 0, 35, 23);
    }
    return image;
  }
  private static void Fill(Graphics g, Color color, float x, float y, float width, float height) {
    using (SolidBrush brush = new SolidBrush(color)) g.FillRectangle(brush, x, y, width, height);
  }
}

/* Raised when an action goes beyond what the demo or the current edition allows. */
internal sealed class DemoLimitException : InvalidOperationException {
  public readonly bool NeedsPro;
  public DemoLimitException(string message) : base(message) { }
  /// <summary>
  /// The single-argument constructor leaves NeedsPro false.
  /// </summary>
  public DemoLimitException(string message, bool needsPro) : base(message) { NeedsPro = needsPro; }
}

/* An activation key is "FOXY1." followed by two base64url parts: the claims text
   and its RSA-SHA256 signature, checked against the public key compiled into the app. */
internal sealed class LicenseInfo {
  public readonly string Name;
  public readonly string Email;
  public readonly DateTime Issued;
  public readonly Edition Edition;
  public LicenseInfo(string name, string email, DateTime issued, Edition edition) {
    Name = name; Email = email; Issued = issued; Edition = edition;
  }
}

internal static class License {
  /* The demo build cannot be activated; the full build is downloaded after purchase. */
  internal static readonly bool DemoBuild = true;
  private static Edition testEdition = Edition.Pro;
  internal const string ShopUrl = "https://shop.example/";
  internal const int DemoSheets = 1;
  internal const int DemoCommands = 10;
  private const string PublicKey = "<RSAKeyValue><Modulus>mSkKL0gSG0HTedXlIHiqWY/5niSGmxFGNDiMgVua/6NRieKFLOW1rpG8OLCO3gPomrTqAjMw/Xg+q8uhPtmotlvsnAyGkBjyPxU81LCkHeRysgklRXLuEWfeAG0n87YrRf9Lbt5IEMHeDROAO+/fCPN4yAyVR3JSoZWPdND4Ddmf79rqGbVrTdvwJxTfTJ8PswJq6V/2vd3TodDBk9xmqcfaOA8bpz9Ey6LvZYNdVIu71KaN7OqHNzq4FOvOOMZIBvS8DMuQkTXK4RInjbCLC1jUFuobKFe2FgAWSMfwQj12z6tLIYP67uANl8mdPeh6rSYC5mjt4iiHKOKe/sqWXw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
  private static LicenseInfo current;
  private static bool testUnlocked;

  internal static LicenseInfo Current { get { return current; } }
  internal static bool Full { get { return (current != null && !DemoBuild) || testUnlocked; } }
  /// <summary>
  /// When testUnlocked is false, Full implies current is non-null, so reading current.Edition here
  /// cannot dereference null.
  /// </summary>
  internal static bool Pro { get { return testUnlocked ? testEdition == Edition.Pro : Full && current.Edition == Edition.Pro; } }
  internal static string EditionName { get { return Full ? (Pro ? "Pro" : "Standard") : "Demo"; } }

  /* Wie viele Blätter und Befehle die Demo heute schon benutzt hat. Der Zähler überlebt einen
     Neustart und setzt sich erst mit einem neuen Datum zurück. */
  internal static string UsagePath { get { return AppPaths.File("demo-usage.txt"); } }
  internal static int UsedToday(string path, DateTime today) {
    try {
      if (!File.Exists(path)) return 0;
      string[] t = File.ReadAllText(path, Encoding.UTF8).Trim().Split('|');
      int n;
      // Any other date, a malformed line, or a count with a sign or spaces (NumberStyles.None)
      // reads as 0, so a new day starts from zero.
      return t.Length == 2 && t[0] == today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) &&
             int.TryParse(t[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n) ? n : 0;
    } catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; }
  }
  internal static void SaveUsage(string path, DateTime today, int count) {
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // The invariant "yyyy-MM-dd|count" format matches what UsedToday parses, whatever the user's
      // locale. Write failures are swallowed so usage tracking never interrupts the action being
      // counted.
      File.WriteAllText(path,
        today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        new UTF8Encoding(false));
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  internal static string FilePath { get { return AppPaths.File("license.txt"); } }
  internal static void UnlockForSelfTest() { testUnlocked = true; testEdition = Edition.Pro; }
  internal static void UseTestEdition(Edition edition) { testUnlocked = true; testEdition = edition; }
  /// <summary>
  /// testEdition is left as it is; it is only consulted while testUnlocked is true.
  /// </summary>
  internal static void LockForTest() { current = null; testUnlocked = false; }

  internal static void Load(string path) {
    // This is cleared before reading so a missing, unreadable or invalid file leaves no earlier
    // license active.
    current = null;
    try {
      LicenseInfo info;
      if (File.Exists(path) && TryParse(File.ReadAllText(path, Encoding.UTF8), out info)) current = info;
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }

  /* Validates and stores a key; throws InvalidOperationException (German message
     shown to the user) when the key is not genuine. */
  internal static LicenseInfo Activate(string key, string path) {
    if (DemoBuild)
      throw new InvalidOperationException("Die Demoversion lässt sich nicht freischalten. Lade nach dem Kauf die Vollversion herunter.");
    LicenseInfo info;
    if (!TryParse(key, out info))
      throw new InvalidOperationException("Dieser Lizenzschlüssel ist ungültig. Bitte kopiere ihn vollständig aus deiner Kaufbestätigung.");
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // The normalized form is stored, and it is what Load later passes back through TryParse.
    File.WriteAllText(path, Normalize(key), new UTF8Encoding(false));
    current = info;
    return info;
  }

  internal static bool TryParse(string key, out LicenseInfo info) {
    info = null;
    // The length cap bounds the work done on arbitrary pasted text before any decoding.
    if (key == null || key.Length > 4000) return false;
    // Whitespace is stripped first so a key wrapped across lines or pasted with spaces still
    // splits into its three dot-separated parts.
    string[] parts = Normalize(key).Split('.');
    if (parts.Length != 3 || parts[0] != "FOXY1") return false;
    try {
      byte[] claims = Decode(parts[1]);
      byte[] signature = Decode(parts[2]);
      using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
        // The imported public key is only used in memory and is not kept in a machine key
        // container.
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(PublicKey);
        // The signature is checked before any claim is read, so no field from unsigned text can
        // reach LicenseInfo.
        if (!rsa.VerifyData(claims, CryptoConfig.MapNameToOID("SHA256"), signature)) return false;
      }
      string[] f = Encoding.UTF8.GetString(claims).Split('|');
      // This guard protects the f[3] read below. The exact five-field shape is enforced
      // afterwards, and every rejection path returns false, so the order of checks does not change
      // the result.
      if (f.Length < 4) return false;
      Edition edition;
      if (f[3] == "pro" || f[3] == "full") edition = Edition.Pro; /* older v1 full keys remain Pro */
      else if (f[3] == "standard") edition = Edition.Standard;
      else return false;
      DateTime issued;
      if (f.Length != 5 || f[0] != "v1" || !DateTime.TryParseExact(f[4], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out issued)) return false;
      info = new LicenseInfo(f[1], f[2], issued, edition);
      return true;
    } catch (FormatException) { return false; } catch (CryptographicException) { return false; }
  }

  private static string Normalize(string key) {
    StringBuilder sb = new StringBuilder();
    foreach (char c in key) if (!char.IsWhiteSpace(c)) sb.Append(c);
    return sb.ToString();
  }
  private static byte[] Decode(string text) {
    text = text.Replace('-', '+').Replace('_', '/');
    // Base64url drops its padding, so it is restored before decoding. A 22-character part gets (4
    // - 22 % 4) % 4 = 2 '=' and a 24-character part gets none. A length that leaves remainder 1
    // cannot be valid base64, so it throws FormatException, which TryParse turns into false.
    return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
  }
}
} /* namespace wellavel */
