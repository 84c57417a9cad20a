/*
 * Converts workbooks between the in-memory Book model and several file formats: a native JSON
 * format, CSV and TSV, XLSX (full write or in-place patch), older Excel files via ExcelDataReader,
 * zipped or flat OpenDocument, and 2003 XML spreadsheets. It also merges a folder of CSV or TSV
 * files by import recipe. The readers build a new Book, throw InvalidDataException on bad input or
 * exceeded limits, and pass the result through Validate. Most writers validate first and write
 * through Atomic, which fills a temporary file beside the target and then swaps it in. Read loops
 * poll CheckReadCancellation, whose token ReadCancellable sets for the current thread. Revisions
 * are SHA-256 hashes of file bytes, compared to avoid overwriting a file that changed on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.IO.Compression;
using System.Data;
using ExcelDataReader;

namespace wellavel {
	// Holds the workbook readers and writers for all supported formats.
	public static class Files {
		/// <summary>
		/// Token polled by CheckReadCancellation. Because it is thread-static, each thread sees
		/// only the token that ReadCancellable set on it. Outside such a call it holds the default
		/// token, which is never cancelled, so the checks do nothing.
		/// </summary>
		[ThreadStatic] private static System.Threading.CancellationToken readCancellation;
		/// <summary>
		/// Populated-cell ceiling for a whole book. Validate sums cells across all sheets, and the
		/// importers count as they go.
		/// </summary>
		private const int MaxCells = 250000;
		/// <summary>
		/// Sheet ceiling. It is also reused as the per-sheet object limit and as the nesting-depth
		/// limit for OpenDocument row groups and text.
		/// </summary>
		private const int MaxSheets = 100;
		/// <summary>
		/// Longest text a single cell may hold. Validate, AddImported and the OpenDocument text
		/// reader all check it.
		/// </summary>
		private const int MaxText = 32767;
		/// <summary>
		/// Serves both as the byte limit that Open checks on the native file and as the JSON length
		/// limit of the serializer.
		/// </summary>
		private const int MaxNativeChars = 256000000;
		/// <summary>
		/// Matches a double-quoted string (with doubled quotes inside) or a single-quoted name that
		/// is not directly followed by a word character. The token regexes include it so that
		/// quoted text is matched as one unit and returned unchanged, instead of having names
		/// inside it rewritten.
		/// </summary>
		private const string QuotedFormulaPart = "\"(?:[^\"]|\"\")*\"|'(?:[^']|'')*'(?![\\w])";
		/// <summary>
		/// An A1 reference with an optional sheet prefix: a quoted or bare sheet name and '!',
		/// optional '$' marks, one to three column letters, and a row of up to six digits that
		/// cannot start with 0, e.g. 'Q1 Data'!$B$3.
		/// </summary>
		private const string RefPattern = "(?:(?:'(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_.]*)!)?\\$?[A-Za-z]{1,3}\\$?[1-9][0-9]{0,5}";
		private const string OdfMime = "application/vnd.oasis.opendocument.spreadsheet";
		/// <summary>
		/// Same address shape as RefPattern but without the sheet part; the ODF token regexes
		/// combine it with OdfSheet themselves.
		/// </summary>
		private const string OdfAddress = "\\$?[A-Za-z]{1,3}\\$?[1-9][0-9]{0,5}";
		private const string OdfSheet = "'(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_.]*";
		private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		private static readonly XNamespace Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		private static readonly XNamespace Relations = "http://schemas.openxmlformats.org/package/2006/relationships";
		private static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
		/// <summary>
		/// The only number formats a cell may carry; Validate rejects any other. Index i pairs with
		/// FormatIds[i], and the OpenDocument writer names data style i as N followed by i, so the
		/// order matters to the writers and readers alike.
		/// </summary>
		public static readonly string[] Formats = { "", "0", "0.00", "#,##0.00", "0.00%", "0%", "yyyy-MM-dd", "dd.MM.yyyy" };
		/// <summary>
		/// Detects prefixed dynamic-array functions in an exported formula. A match makes WriteXlsx
		/// write the formula as a one-cell array with dynamic metadata, and makes the in-place XLSX
		/// patch give up.
		/// </summary>
		private static readonly Regex DynamicFunction = new Regex("\\b(?:_xlws\\.(?:FILTER|SORT)|_xlfn\\.(?:TEXTSPLIT|UNIQUE|XLOOKUP|SEQUENCE|SORTBY|HSTACK|VSTACK|TAKE|DROP|CHOOSECOLS|CHOOSEROWS|ANCHORARRAY))\\s*\\(", RegexOptions.IgnoreCase);
		/// <summary>
		/// Tokens that ExportFormula rewrites. Group a is a reference followed by '#' (a spill
		/// reference), quoted is left alone, and the last alternative is a name directly before
		/// '('. The lookbehind stops the tail of a longer dotted or numbered name from matching as
		/// a name of its own.
		/// </summary>
		private static readonly Regex ExcelToken = new Regex("(?<a>" + RefPattern + ")#|(?<quoted>" + QuotedFormulaPart + ")|(?<![A-Za-z0-9_.])(?<f>[A-Za-z_][A-Za-z0-9_.]*)(?=\\s*\\()", RegexOptions.IgnoreCase);
		/// <summary>
		/// Inverse tokens for ImportFormula: an ANCHORARRAY call around one reference, quoted
		/// parts, and function names that carry the _xlfn. prefix, optionally followed by _xlws.
		/// The names are captured without the prefixes.
		/// </summary>
		private static readonly Regex ImportToken = new Regex("(?<anchor>_xlfn\\.ANCHORARRAY\\(\\s*(?<a>" + RefPattern + ")\\s*\\))|(?<quoted>" + QuotedFormulaPart + ")|(?<![A-Za-z0-9_.])_xlfn\\.(?:_xlws\\.)?(?<f>[A-Za-z_][A-Za-z0-9_.]*)(?=\\s*\\()", RegexOptions.IgnoreCase);
		/// <summary>
		/// Numeric format ids written to and read from XLSX, parallel to Formats. For example "" is
		/// 0, "0.00" is 2 and "yyyy-MM-dd" is 14. "dd.MM.yyyy" is 164, the one custom id that
		/// WriteXlsx declares in numFmts.
		/// </summary>
		private static readonly int[] FormatIds = { 0, 1, 2, 4, 10, 9, 14, 164 };
		/// <summary>
		/// No byte-order mark, and throwOnInvalidBytes is set. Bad UTF-8 therefore raises
		/// DecoderFallbackException, which the public ReadDelimited catches in order to retry the
		/// whole file as code page 1252.
		/// </summary>
		private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
		/// <summary>
		/// Day.month.year forms, with and without leading zeros, tried by ParseDelimitedCell.
		/// </summary>
		private static readonly string[] GermanDateFormats = { "d.M.yyyy", "dd.MM.yyyy" };
		/// <summary>
		/// Month/day/year forms; ParseDelimitedCell accepts them only when the day rules out a
		/// swapped reading.
		/// </summary>
		private static readonly string[] UsDateFormats = { "M/d/yyyy", "MM/dd/yyyy" };
		/// <summary>
		/// Signed integers that start with 0 and have at least two digits, such as 007 or -0123;
		/// "0" and "0.5" do not match. Matching fields are kept as text.
		/// </summary>
		private static readonly Regex LeadingZero = new Regex("^[+-]?0[0-9]+$", RegexOptions.Compiled);
		/// <summary>
		/// Comma-grouped numbers in comma-delimited files, e.g. 1,234,567.89; ParseDelimitedCell
		/// removes the commas. "12,5" does not match, because every group needs three digits.
		/// </summary>
		private static readonly Regex GroupedDecimal = new Regex("^[+-]?[1-9][0-9]{0,2}(?:,[0-9]{3})+(?:\\.[0-9]+)?(?:[Ee][+-]?[0-9]+)?$", RegexOptions.Compiled);
		/// <summary>
		/// Decimal-comma numbers, optionally with dot thousands groups, e.g. 1.234,56 or 12,5. In
		/// semicolon and tab files these become 1234.56 and 12.5.
		/// </summary>
		private static readonly Regex DecimalComma = new Regex("^[+-]?(?:[0-9]+|[1-9][0-9]{0,2}(?:\\.[0-9]{3})+),[0-9]+(?:[Ee][+-]?[0-9]+)?$", RegexOptions.Compiled);
		/// <summary>
		/// OpenDocument namespaces used by the reader and the writer: office, table, style, text,
		/// data style, formatting properties, manifest and the formula prefix.
		/// </summary>
		private static readonly XNamespace O = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
		private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
		private static readonly XNamespace S = "urn:oasis:names:tc:opendocument:xmlns:style:1.0";
		private static readonly XNamespace P = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
		private static readonly XNamespace N = "urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0";
		private static readonly XNamespace F = "urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0";
		private static readonly XNamespace M = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
		private static readonly XNamespace OF = "urn:oasis:names:tc:opendocument:xmlns:of:1.2";
		/// <summary>
		/// Functions allowed in formulas translated to or from OpenDocument, compared without case.
		/// A formula naming any other function is not translated: the writer stores only its value
		/// and the reader drops the formula.
		/// </summary>
		private static readonly HashSet<string> OdfFunctions = new HashSet<string>("ABS AND AVERAGE AVERAGEIF CEILING CHOOSE CONCATENATE COUNT COUNTA COUNTBLANK COUNTIF COUNTIFS DATE DATEVALUE DAY DAYS EDATE EOMONTH FALSE FIND FLOOR HLOOKUP IF IFERROR INDEX INT ISBLANK ISERROR ISLOGICAL ISNA ISNUMBER ISTEXT LARGE LEFT LEN LOWER MATCH MAX MEDIAN MID MIN MOD MONTH NA NETWORKDAYS NOT OR PI POWER PRODUCT RIGHT ROUND ROUNDDOWN ROUNDUP SEARCH SIGN SMALL SQRT SUBSTITUTE SUM SUMIF SUMIFS SUMPRODUCT TEXTJOIN TODAY TRIM TRUE TRUNC UPPER VALUE VLOOKUP WEEKDAY WORKDAY XOR YEAR".Split(' '), StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Tokens for ToOpenFormula: double-quoted text, a reference or range with an optional
		/// sheet, TRUE or FALSE when not used as a call, a function name, a comma, or one of [ ] #
		/// (which mark the formula as untranslatable). The lookarounds keep an address from
		/// matching inside a name or before '(', so LOG10( is read as a function rather than as
		/// cell LOG10.
		/// </summary>
		private static readonly Regex ToOdfToken = new Regex("(?<text>\"(?:[^\"]|\"\")*\")|(?<![\\w.$])(?:(?<sheet>" + OdfSheet + ")!)?(?<address>" + OdfAddress + ")(?::(?<end>" + OdfAddress + "))?(?![\\w.$]|\\s*\\()|(?<logic>\\b(?:TRUE|FALSE)\\b)(?!\\s*\\()|(?<function>[A-Za-z_][A-Za-z0-9_.]*)(?=\\s*\\()|(?<comma>,)|(?<unsupported>[\\[\\]#])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Tokens for FromOpenFormula: text, a bracketed reference such as [.A1], [$Data.A1:.B2] or
		/// [$Data.A1:$Data.B2], a function name, the semicolon argument separator, or a stray [ ] #
		/// that marks the formula as unsupported.
		/// </summary>
		private static readonly Regex FromOdfToken = new Regex("(?<text>\"(?:[^\"]|\"\")*\")|\\[(?:\\$?(?<sheet>" + OdfSheet + "))?\\.(?<address>" + OdfAddress + ")(?::(?:\\$?(?<lastSheet>" + OdfSheet + "))?\\.(?<end>" + OdfAddress + "))?\\]|(?<function>[A-Za-z_][A-Za-z0-9_.]*)(?=\\s*\\()|(?<semicolon>;)|(?<unsupported>[\\[\\]#])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Root namespace of the 2003 XML spreadsheet format that is read and written below.
		/// </summary>
		private static readonly XNamespace SpreadsheetXml = "urn:schemas-microsoft-com:office:spreadsheet";
		/// <summary>
		/// Runs read with token installed for this thread. The previous token is saved and restored
		/// in finally, so nested calls and exceptions leave the outer token in place. The check
		/// after read means that a cancel arriving after the reader's last internal check still
		/// throws instead of returning a result.
		/// </summary>
		internal static T ReadCancellable<T>(System.Threading.CancellationToken token,
			Func<T> read) {
			var previous = readCancellation;
			readCancellation = token;
			try {
				CheckReadCancellation();
				var result = read();
				CheckReadCancellation();
				return result;
			} finally { readCancellation = previous; }
		}
		/// <summary>
		/// Throws OperationCanceledException once the current thread's token is cancelled. Readers
		/// call it inside their cell and row loops.
		/// </summary>
		internal static void CheckReadCancellation() {
			readCancellation.ThrowIfCancellationRequested();
		}
		/// <summary>
		/// Creates a new serializer on each call. JSON length is capped at the native file size
		/// limit and nesting at 32 levels. CompactCellConverter handles every Cell, so cells are
		/// stored without their default properties.
		/// </summary>
		static JavaScriptSerializer Serializer() {
			var serializer = new JavaScriptSerializer { MaxJsonLength = MaxNativeChars, RecursionLimit = 32 };
			serializer.RegisterConverters(new JavaScriptConverter[] { new CompactCellConverter() });
			return serializer;
		}
		/// <summary>
		/// Top-level JSON object of the native format. Version is the lowest format number able to
		/// hold the features in use; SaveNative chooses it and Open checks it.
		/// </summary>
		private sealed class Envelope {
			public int Version { get; set; }
			public List<SheetRecord> Sheets { get; set; }
		}
		/// <summary>
		/// One sheet in the native format. Cells is keyed by A1 address text rather than by the
		/// internal integer key. Merges and Objects are stored as null when they are empty.
		/// </summary>
		private sealed class SheetRecord {
			public string Name { get; set; }
			public Dictionary<string, Cell> Cells { get; set; }
			public List<SheetObject> Objects { get; set; }
			public ImportRecipe Recipe { get; set; }
			public string DashboardId { get; set; }
			public List<string> Merges { get; set; }
		}
		/// <summary>
		/// Writes only non-empty text and format, true flags and non-zero numbers, so a bold cell
		/// holding 5 becomes {"Text":"5","Bold":true}. Deserialize gives every absent property an
		/// empty, false or zero value.
		/// </summary>
		private sealed class CompactCellConverter : JavaScriptConverter {
			public override IEnumerable<Type> SupportedTypes {
				get { return new[] { typeof(Cell) }; }
			}
			public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer) {
				var cell = (Cell)obj;
				var values = new Dictionary<string, object>();
				if (cell.Text.Length > 0) values["Text"] = cell.Text;
				if (cell.Bold) values["Bold"] = true;
				if (cell.Italic) values["Italic"] = true;
				if (cell.Underline) values["Underline"] = true;
				if (cell.Strike) values["Strike"] = true;
				if (cell.Wrap) values["Wrap"] = true;
				if (cell.LayoutStyle != 0) values["LayoutStyle"] = cell.LayoutStyle;
				if (cell.Fill != 0) values["Fill"] = cell.Fill;
				if (cell.Format.Length > 0) values["Format"] = cell.Format;
				return values;
			}
			/// <summary>
			/// An absent or null property takes the empty, false or zero value. A property of the
			/// wrong JSON type rejects the whole file: text that is not a string, a flag that is
			/// not a boolean, or a number that did not deserialize as int.
			/// </summary>
			public override object Deserialize(IDictionary<string, object> dictionary, Type type,
			   JavaScriptSerializer serializer) {
				return new Cell {
					Text = Read(dictionary, "Text", ""), Format = Read(dictionary, "Format", ""),
					Bold = Flag(dictionary, "Bold"), Italic = Flag(dictionary, "Italic"),
					Underline = Flag(dictionary, "Underline"), Strike = Flag(dictionary, "Strike"),
					Wrap = Flag(dictionary, "Wrap"), LayoutStyle = Whole(dictionary, "LayoutStyle"),
					Fill = Whole(dictionary, "Fill")
				};
			}
			static string Read(IDictionary<string, object> values, string name, string fallback) {
				object raw; if (!values.TryGetValue(name, out raw) || raw == null) return fallback;
				var value = raw as string; if (value == null) throw new InvalidDataException("The workbook contains an invalid cell.");
				return value;
			}
			static bool Flag(IDictionary<string, object> values, string name) {
				object raw; if (!values.TryGetValue(name, out raw) || raw == null) return false;
				if (!(raw is bool)) throw new InvalidDataException("The workbook contains an invalid cell.");
				return (bool)raw;
			}
			static int Whole(IDictionary<string, object> values, string name) {
				object raw; if (!values.TryGetValue(name, out raw) || raw == null) return 0;
				if (!(raw is int)) throw new InvalidDataException("The workbook contains an invalid cell.");
				return (int)raw;
			}
		}
		/// <summary>
		/// Outcome of RunImportRecipe. Files counts the source files read, Accepted the rows
		/// written and Rejected the rows skipped. Sheet holds the headings in row 0 and the data
		/// from row 1 on.
		/// </summary>
		internal sealed class RecipeResult {
			public int Files;
			public int Accepted;
			public int Rejected;
			public readonly Sheet Sheet = new Sheet();
			public readonly List<string> Issues = new List<string>();
			/// <summary>
			/// Counts every rejection but keeps only the first eight messages, so Issues stays
			/// small however many rows fail.
			/// </summary>
			public void Warn(string message) {
				Rejected++;
				if (Issues.Count < 8) Issues.Add(message);
			}
		}
		/// <summary>
		/// A parsed recipe input. Page is the whole sheet, Headings is the first populated row
		/// (trimmed), and Rows lists the later row indexes that hold any cell.
		/// </summary>
		private sealed class RecipeSource {
			public Sheet Page;
			public string[] Headings;
			public List<int> Rows;
		}
		/// <summary>
		/// Signals that an in-place XLSX patch is not possible. It is thrown inside Atomic's write
		/// callback, so the temporary copy is deleted and the target is left as it was.
		/// TryUpdateXlsx turns it into null, so the caller rewrites the whole file.
		/// </summary>
		private sealed class UnsupportedXlsxPatch : Exception {
		}
		/// <summary>
		/// Adds fonts and cell formats to styles.xml during an in-place patch; styles.xml is loaded
		/// on the first Apply. Flag bit 0 is bold, 1 italic, 2 underline and 3 strike, matching the
		/// properties array. Both caches are keyed by the source id and the flags, so cells sharing
		/// a style and the same target flags share one new entry.
		/// </summary>
		private sealed class XlsxFontUpdates {
			private readonly ZipArchive zip;
			private XElement document;
			private XElement fonts;
			private XElement cellXfs;
			private List<XElement> fontList;
			private List<XElement> xfList;
			private readonly Dictionary<Tuple<int, int>, int> fontIds = new Dictionary<Tuple<int, int>, int>();
			private readonly Dictionary<Tuple<int, int>, int> xfIds = new Dictionary<Tuple<int, int>, int>();
			internal XlsxFontUpdates(ZipArchive zip) { this.zip = zip; }
			/// <summary>
			/// Example: a cell with s=3 whose xf uses fontId 1, with flags 1. Font 1 is copied,
			/// given a b element and appended to the fonts. Xf 3 is copied with the new fontId and
			/// applyFont, then appended, and its index becomes the cell's s. A second cell with s=3
			/// and flags 1 reuses both entries from the caches.
			/// </summary>
			internal void Apply(XElement cell, int flags) {
				if (document == null) {
					document = Get(zip, "xl/styles.xml", true);
					if (document == null) throw new UnsupportedXlsxPatch();
					fonts = document.Element(Main + "fonts"); cellXfs = document.Element(Main + "cellXfs");
					if (fonts == null || cellXfs == null) throw new UnsupportedXlsxPatch();
					fontList = fonts.Elements(Main + "font").ToList();
					xfList = cellXfs.Elements(Main + "xf").ToList();
				}
				// A cell without s uses xf 0. An id outside the cellXfs list cannot be resolved,
				// so patching stops.
				int styleId = (int?)cell.Attribute("s") ?? 0;
				if (styleId < 0 || styleId >= xfList.Count) throw new UnsupportedXlsxPatch();
				var xfKey = Tuple.Create(styleId, flags);
				int xfId;
				if (!xfIds.TryGetValue(xfKey, out xfId)) {
					XElement xf = xfList[styleId];
					int fontId = (int?)xf.Attribute("fontId") ?? 0;
					// Once there are 64,000 cell formats, no more copies are added and the save
					// falls back to a full rewrite.
					if (fontId < 0 || fontId >= fontList.Count || xfList.Count >= 64000) throw new UnsupportedXlsxPatch();
					var fontKey = Tuple.Create(fontId, flags);
					int newFontId;
					if (!fontIds.TryGetValue(fontKey, out newFontId)) {
						var font = new XElement(fontList[fontId]);
						string[] properties = { "b", "i", "u", "strike" };
						for (int i = 0; i < properties.Length; i++) {
							string property = properties[i]; bool wanted = (flags & (1 << i)) != 0;
							// Only properties whose state differs are touched. All existing
							// elements for the property are removed, including ones switched off
							// with val="0". When the property is wanted, an element without val is
							// added, which ExcelFontFlag reads as on.
							if (ExcelFontFlag(font, property) != wanted) {
								font.Elements(Main + property).Remove();
								if (wanted) font.Add(new XElement(Main + property));
							}
						}
						newFontId = fontList.Count; fonts.Add(font); fontList.Add(font); fontIds.Add(fontKey, newFontId);
					}
					var copy = new XElement(xf);
					copy.SetAttributeValue("fontId", newFontId); copy.SetAttributeValue("applyFont", 1);
					xfId = xfList.Count; cellXfs.Add(copy); xfList.Add(copy); xfIds.Add(xfKey, xfId);
				}
				cell.SetAttributeValue("s", xfId);
			}
			/// <summary>
			/// Does nothing if Apply was never called. Otherwise it sets both count attributes to
			/// the grown lists and replaces the styles part. It must run after the last Apply and
			/// before the archive is closed.
			/// </summary>
			internal void Write() {
				if (document == null) return;
				fonts.SetAttributeValue("count", fontList.Count);
				cellXfs.SetAttributeValue("count", xfList.Count);
				ReplacePart(zip, "xl/styles.xml", document);
			}
		}
		/// <summary>
		/// Writes the native format over path without keeping a backup.
		/// </summary>
		public static void Save(string path, Book book) {
			SaveNative(path, book, null);
		}
		/// <summary>
		/// Same as Save, but previous is passed to File.Replace as the backup file name, so the
		/// replaced file is kept under that name.
		/// </summary>
		internal static void SaveCheckpoint(string path, Book book, string previous) {
			SaveNative(path, book, previous);
		}
		/// <summary>
		/// Validates, then turns each sheet into a SheetRecord with address-keyed cells, storing
		/// empty merge and object lists as null. The version written is the lowest that holds what
		/// is used: 6 for merges or any layout style, 5 for the extended dashboard ids, 4 for any
		/// dashboard, 3 for a recipe or a pivot whose Settings has more than one comma, 2 for other
		/// objects, else 1. A book whose only feature is a sales dashboard gets 4.
		/// </summary>
		static void SaveNative(string path, Book book, string backup) {
			Validate(book);
			var records = book.Sheets.Select(sheet => new SheetRecord {
				Name = sheet.Name, Recipe = sheet.Recipe, DashboardId = sheet.DashboardId, Merges = sheet.Merges.Count == 0 ? null : sheet.Merges,
				Objects = sheet.Objects.Count == 0 ? null : sheet.Objects,
				Cells = sheet.Cells.ToDictionary(pair => Book.Address(pair.Key), pair => pair.Value)
			}).ToList();
			// Serialization runs inside the Atomic callback, so the file on disk is replaced only
			// after the whole text has been written; the text is UTF-8 without a byte-order mark.
			Atomic(path, temp => File.WriteAllText(temp, Serializer().Serialize(new Envelope {
				Version = records.Any(record => record.Merges != null || record.Cells.Values.Any(cell => cell.LayoutStyle != 0)) ? 6
					: records.Any(record => IsExtendedDashboard(record.DashboardId)) ? 5
					: records.Any(record => record.DashboardId != null) ? 4
					: records.Any(record => record.Recipe != null || record.Objects != null && record.Objects.Any(item => item.Kind == SheetObjectKind.Pivot && item.Settings.Count(ch => ch == ',') > 1)) ? 3
					: records.Any(record => record.Objects != null) ? 2 : 1,
				Sheets = records
			}), new UTF8Encoding(false)), backup: backup);
		}
		/// <summary>
		/// Reads the native format. The byte length is checked before reading, so an oversized file
		/// is never loaded. Serializer failures become InvalidDataException, versions outside 1 to
		/// 6 are refused, and null merge and object lists become empty lists before the book goes
		/// through Validate.
		/// </summary>
		public static Book Open(string path) {
			// Guard against denial-of-service by oversized .foxysheet file
			if (new FileInfo(path).Length > MaxNativeChars) throw new InvalidDataException("This workbook is too large.");
			string text = File.ReadAllText(path, Encoding.UTF8); CheckReadCancellation();
			if (text.Trim().Length == 0) throw new InvalidDataException("The workbook file is empty.");
			Envelope envelope;
			// Defend against corrupt or malicious input to avoid uncaught exceptions or crashes
			try { envelope = Serializer().Deserialize<Envelope>(text); }
			catch (ArgumentException e) { throw new InvalidDataException("The workbook file is damaged or incomplete.", e); }
			catch (InvalidOperationException e) { throw new InvalidDataException("The workbook file is damaged or incomplete.", e); }
			if (envelope == null || envelope.Version < 1 || envelope.Version > 6) throw new InvalidDataException("Unsupported wellavel file version.");
			if (envelope.Sheets == null) throw new InvalidDataException("Missing worksheet data.");
			// A new Book starts with a sheet of its own (ReadDelimited relies on that), so the
			// list is cleared before the stored sheets are added.
			var book = new Book(); book.Sheets.Clear();
			// Ensure every cell address is valid and unique within sheets, then validate the finished workbook
			foreach (var record in envelope.Sheets) {
				if (record == null || record.Cells == null) throw new InvalidDataException("Invalid worksheet data.");
				var sheet = new Sheet { Name = record.Name, Recipe = record.Recipe, DashboardId = record.DashboardId,
					Merges = record.Merges ?? new List<string>(),
					Objects = record.Objects ?? new List<SheetObject>() };
				foreach (var pair in record.Cells) {
					CheckReadCancellation();
					// Book.TryAddress turns each stored address back into a key. Two spellings
					// that parse to the same key are rejected as a duplicate rather than one
					// overwriting the other.
					int address; if (!Book.TryAddress(pair.Key, out address) || sheet.Cells.ContainsKey(address)) throw new InvalidDataException("Invalid or duplicate cell address.");
					sheet.Cells.Add(address, pair.Value);
				} book.Sheets.Add(sheet);
			} Validate(book); return book;
		}
		/// <summary>
		/// The four dashboard ids that require format version 5; Validate also accepts four other
		/// ids.
		/// </summary>
		private static bool IsExtendedDashboard(string id) {
			return id == "support" || id == "campaigns" || id == "budget" || id == "sales-performance";
		}
		/// <summary>
		/// Checks the rules that the readers and writers rely on: 1 to 100 sheets, with valid names
		/// that are unique regardless of case; merge lists that MergeRanges.Index accepts; a known
		/// dashboard id; a valid recipe; at most 100 objects, with names unique per sheet and, for
		/// objects with HasFormulaName, unique across the book; and at most 250,000 cells in total.
		/// The first failure throws InvalidDataException.
		/// </summary>
		static void Validate(Book book) {
			if (book == null || book.Sheets == null || book.Sheets.Count == 0 || book.Sheets.Count > MaxSheets) throw new InvalidDataException("The workbook must contain 1 to 100 sheets.");
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var formulaNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int count = 0;
			foreach (var sheet in book.Sheets) {
				if (sheet == null || !Book.ValidName(sheet.Name) || !names.Add(sheet.Name) || sheet.Cells == null) throw new InvalidDataException("The workbook contains an invalid or duplicate sheet.");
				if (sheet.Merges == null) throw new InvalidDataException("Fehlende Zellverbindungen.");
				// MergeRanges.Index reports problems with InvalidOperationException. It is
				// rewrapped so that callers only need to handle InvalidDataException.
				try { MergeRanges.Index(sheet.Merges); } catch (InvalidOperationException e) { throw new InvalidDataException(e.Message, e); }
				if (sheet.DashboardId != null && !IsExtendedDashboard(sheet.DashboardId) && new[] { "sales", "finance", "operations", "marketing" }.Contains(sheet.DashboardId) == false) throw new InvalidDataException("Unbekannte Dashboard-Vorlage.");
				if (sheet.Recipe != null && !sheet.Recipe.Valid()) throw new InvalidDataException("Ungültiges Importrezept.");
				if (sheet.Objects == null || sheet.Objects.Count > MaxSheets) throw new InvalidDataException("Ungültige Blattobjekte.");
				var objectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var item in sheet.Objects) {
					if (item == null || !item.Valid() || !objectNames.Add(item.Name)
						|| item.HasFormulaName && !formulaNames.Add(item.Name))
						throw new InvalidDataException("Ungültiges oder doppeltes Blattobjekt.");
				}
				// The count is cumulative, so the limit applies to the whole book, not to each
				// sheet.
				count += sheet.Cells.Count;
				if (count > MaxCells) throw new InvalidDataException("The workbook exceeds the 250,000 populated cell limit.");
				foreach (var pair in sheet.Cells) {
					CheckReadCancellation(); var cell = pair.Value;
					// The key bound is Book.Rows × Book.Columns = 20,000,000. Fill is a 24-bit RGB
					// value, and LayoutStyle fits in one byte.
					if (pair.Key < 0 || pair.Key >= Book.Rows * Book.Columns || cell == null || cell.Text == null || cell.LayoutStyle < 0 || cell.LayoutStyle > 255
						|| cell.Text.Length > MaxText || !Formats.Contains(cell.Format) || cell.Fill < 0 || cell.Fill > 16777215)
						throw new InvalidDataException("The workbook contains an invalid cell.");
				}
			}
		}
		/// <summary>
		/// Writes through a temporary file named with a dot and a fresh GUID in the target's own
		/// folder, so the final Replace or Move stays on one volume. When expectedRevision is
		/// given, the target must still exist and hash to that value just before the swap;
		/// otherwise IOException is thrown. An existing target is replaced, and kept under backup
		/// when one is given; a new target is moved into place. Finally, any leftover temporary
		/// file is deleted.
		/// </summary>
		static void Atomic(string target, Action<string> write, string expectedRevision = null, string backup = null) {
			target = Path.GetFullPath(target); string temp = Path.Combine(Path.GetDirectoryName(target), "." + Guid.NewGuid().ToString("N") + ".tmp");
			// Flushing with true pushes the written bytes through to disk before the temporary
			// file can replace the target.
			try { write(temp); using (var stream = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) stream.Flush(true);
				if (expectedRevision != null) {
					if (!File.Exists(target) || FileRevision(target) != expectedRevision) throw new IOException(
						"This workbook changed on disk since wellavel opened or saved it. Use Save As to save your edits to another file.");
					File.Replace(temp, target, backup);
				} else if (File.Exists(target)) File.Replace(temp, target, backup); else File.Move(temp, target); }
			finally { if (File.Exists(temp)) File.Delete(temp); } }
		// Enhanced CSV import: detects international decimal separators and suppresses leading zero loss
		public static Book ReadCsv(string path) { return ReadDelimited(path); } // '=' formulas stay text by default

		// Prevent formula injection in CSV: escape dangerous values
		public static string CsvInput(string value) { return value.TrimStart().StartsWith("=") || value.StartsWith("'") ? "'" + value : value; }
		/// <summary>
		/// Comma-separated export of one sheet's calculated values.
		/// </summary>
		public static void WriteCsv(string path, Sheet sheet, Calculator calculator) { WriteDelimited(path, sheet, calculator, ','); }
		/// <summary>
		/// Writes the calculated grid from A1 to the furthest used row and column, so blank leading
		/// rows and columns stay as empty fields. The file is UTF-8 with a byte-order mark. With
		/// the semicolon delimiter, numbers use a decimal comma (3.5 becomes 3,5). Text values
		/// starting with a tab or carriage return, or whose first non-blank character is =, +, - or
		/// @, get a leading apostrophe. A number such as -5 is left alone, because the check
		/// applies only to string values.
		/// </summary>
		public static void WriteDelimited(string path, Sheet sheet, Calculator calculator, char delimiter) {
			Atomic(path, temp => { using (var stream = new StreamWriter(temp, false, new UTF8Encoding(true))) {
			// Spill keys are included because cells filled by a spilling formula have no stored
			// text but still hold values. A sheet with neither writes no rows.
			var keys = sheet.Cells.Where(pair => pair.Value.Text.Length > 0).Select(pair => pair.Key).Concat(calculator.SpillKeys(sheet)).ToList(); if (keys.Count == 0) return;
			int lastCol = keys.Max(k => k % Book.Columns); int lastRow = keys.Max(k => k / Book.Columns);
			for (int row = 0; row <= lastRow; row++) { for (int col = 0; col <= lastCol; col++) { if (col > 0) stream.Write(delimiter);
				object value = calculator.Value(sheet, Book.Key(row, col)); string text = Calculator.ScalarText(value);
				if (delimiter == ';' && value is double) text = text.Replace('.', ',');
				if (value is string && (text.StartsWith("\t") || text.StartsWith("\r") || text.TrimStart().IndexOfAny(new[] { '=', '+', '-', '@' }) == 0))
					text = "'" + text;
				stream.Write(Delimited.Quote(text, delimiter)); } stream.WriteLine(); } } }, null);
		}

		/// <summary>
		/// A file's revision: the Base64 SHA-256 hash of its bytes. Atomic and TryUpdateXlsx
		/// compare revisions to detect changes made on disk.
		/// </summary>
		public static string FileRevision(string path) {
			using (var stream = File.OpenRead(path)) return FileRevision(stream); }
		/// <summary>
		/// Hashes from the stream's current position to its end and leaves the stream at the end.
		/// Callers that parse afterwards reset Position to 0.
		/// </summary>
		static string FileRevision(Stream input) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(input)); }

		// Native XLSX writer for the supported subset: calculated values, editable formulas, and cell formatting.
		public static string WriteXlsx(string path, Book book, string expectedRevision = null, string backup = null) {
			// Builds the whole package in a temporary file and returns the revision of the bytes
			// that replace path. Styles are collected while cells are written and emitted only at
			// the end; each cell's s attribute is assigned as the cell is written and is then its
			// index in cellXfs.
			Validate(book);
			// Always include the reserved blank first style for unchanged cells.
			var styles = new List<Cell> { new Cell() };
			// Maps each distinct tuple of text style, fill, number format, wrap and layout style
			// to its index in styles, and so in cellXfs. The all-default tuple is fixed at 0, so
			// plain cells need no s attribute.
			var styleIds = new Dictionary<Tuple<int, int, string, bool, int>, int> { { Tuple.Create(0, 0, "", false, 0), 0 } };
			var calculator = new Calculator(book);
			// Set when any array formula is written. It causes metadata.xml, its relationship and
			// its content type to be added.
			bool dynamicArrays = false;
			string revision = null;
			// The archive is disposed before the revision is hashed, so the hash covers the
			// complete file that Atomic then moves into place.
			Atomic(path, temp => { using (var zip    = ZipFile.Open(temp, ZipArchiveMode.Create)) {
				var types    = new XElement(Types + "Types",
					new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
					new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
					Override("/xl/workbook.xml", "sheet.main"), Override("/xl/styles.xml", "styles"));
				var workbookRelations = new XElement(Relations + "Relationships");
				var sheets = new XElement(Main + "sheets");
				// Sheet i gets relationship rId(i+1), part worksheets/sheet(i+1).xml and sheetId
				// i+1. The relationship, the content type and the sheet entry must agree for the
				// package to open.
				for (int i = 0; i < book.Sheets.Count; i++) {
					var r = "rId" + (i + 1); var partPath = "worksheets/sheet" + (i + 1) + ".xml"; var sheet = book.Sheets[i];
					workbookRelations.Add(Relationship(r, "worksheet", partPath)); types.Add(Override("/xl/" + partPath, "worksheet"));
					sheets.Add(new XElement(Main + "sheet", new XAttribute("name", sheet.Name), new XAttribute("sheetId", i + 1), new XAttribute(Office + "id", r)));
					var data    = new XElement(Main + "sheetData");
					// Keys are row * Book.Columns + column, so 401 is row 2, column 1, address B3.
					// Sorting and grouping by key / Book.Columns emits rows and cells in ascending
					// order.
					foreach (var row in sheet.Cells.Keys.Union(calculator.SpillKeys(sheet)).OrderBy(key => key).GroupBy(key => key / Book.Columns)) {
					// XLSX row numbers count from 1; keys count rows from 0.
					var rowXml = new XElement(Main + "row", new XAttribute("r", row.Key + 1));
					foreach (int key in row) { Cell cell = sheet.Read(key); object value = calculator.Value(sheet, key);
						var xml    = new XElement(Main + "c", new XAttribute("r", Book.Address(key)));
						// A date value in a cell without a format would show as a bare serial
						// number, so it is given the yyyy-MM-dd format.
						string numberFormat = cell.Format.Length == 0 && value is DateTime ? "yyyy-MM-dd" : cell.Format;
						var style = Tuple.Create(cell.TextStyle, cell.Fill, numberFormat, cell.Wrap, cell.LayoutStyle);
						int styleId; if (!styleIds.TryGetValue(style, out styleId)) {
							styleIds.Add(style, styleId = styles.Count); styles.Add(new Cell { TextStyle = cell.TextStyle, Fill = cell.Fill, Format = numberFormat, Wrap = cell.Wrap, LayoutStyle = cell.LayoutStyle }); }
						if (styleId != 0) xml.Add(new XAttribute("s", styleId));
						// The stored text, without its leading '=', is exported with prefixed
						// function names. A spill anchor, or a formula using a dynamic function,
						// becomes an array formula marked cm=1 whose ref covers the spill area. An
						// anchor at B3 spilling 3 rows and 2 columns ends at Key(2 + 3 - 1, 1 + 2
						// - 1), so ref is B3:C5. A non-spilling dynamic formula gets the one-cell
						// ref B3.
						if (cell.Text.StartsWith("=")) {
							string source = cell.Text.Substring(1);
							var array = calculator.SpillAt(sheet, key);
							string exportedFormula = ExportFormula(source);
							var formula = new XElement(Main + "f", exportedFormula);
							if (array != null || DynamicFunction.IsMatch(exportedFormula)) {
								dynamicArrays = true; xml.SetAttributeValue("cm", 1);
								string start = Book.Address(key); string end = array == null ? start : Book.Address(Book.Key(key / Book.Columns + array.Rows - 1, key % Book.Columns + array.Columns - 1));
								formula.SetAttributeValue("t", "array"); formula.SetAttributeValue("ref", start == end ? start : start + ":" + end); }
							// The calculated value is stored as the formula's cached result.
							xml.Add(formula); WriteValue(xml, value, true); }
						else if (cell.Text.Length > 0 || calculator.IsSpillChild(sheet, key)) WriteValue(xml, value, false);
						rowXml.Add(xml);
					} data.Add(rowXml); }
					// mergeCells, when present, follows sheetData; a null argument adds nothing.
					Put(zip, "xl/" + partPath, new XElement(Main + "worksheet",
						data,
						sheet.Merges.Count == 0 ? null : new XElement(Main + "mergeCells", new XAttribute("count", sheet.Merges.Count),
							sheet.Merges.Select(range => new XElement(Main + "mergeCell", new XAttribute("ref", range))))));
				}
				// The styles relationship uses the fixed id "styles", which cannot clash with the
				// rIdN ids of the sheets.
				workbookRelations.Add(Relationship("styles", "styles", "styles.xml"));
				if (dynamicArrays) { workbookRelations.Add(Relationship("metadata", "sheetMetadata", "metadata.xml"));
					types.Add(Override("/xl/metadata.xml", "sheetMetadata")); Put(zip, "xl/metadata.xml", DynamicMetadata()); }
				Put(zip, "[Content_Types].xml", types); Put(zip, "_rels/.rels", new XElement(Relations + "Relationships", Relationship("workbook", "officeDocument", "xl/workbook.xml")));
				Put(zip, "xl/_rels/workbook.xml.rels", workbookRelations);
				// fullCalcOnLoad makes the opening application recalculate, refreshing the cached
				// values written above.
				Put(zip, "xl/workbook.xml", new XElement(Main + "workbook", new XAttribute(XNamespace.Xmlns + "r", Office), sheets, new XElement(Main + "calcPr", new XAttribute("fullCalcOnLoad", 1))));
				// One font per distinct text style: Calibri 11 with b, i, u and strike for bits 0
				// to 3. A style's fontId is its position in this list.
				var fonts = styles.Select(cell => cell.TextStyle).Distinct().ToList();
				var fontsElement = new XElement(Main + "fonts", fonts.Select(flags => new XElement(Main + "font",
					(flags & 1) == 0 ? null : new XElement(Main + "b"), (flags & 2) == 0 ? null : new XElement(Main + "i"),
					(flags & 4) == 0 ? null : new XElement(Main + "u"), (flags & 8) == 0 ? null : new XElement(Main + "strike"),
					new XElement(Main + "name", new XAttribute("val", "Calibri")), new XElement(Main + "sz", new XAttribute("val", 11)))));
				// The first two fills are the reserved none and gray125 patterns, so colour number
				// n in this list gets fillId n + 2. Colours are written as ARGB with an opaque
				// alpha, so 0x336699 becomes FF336699.
				var fills  = styles.Select(c => c.Fill).Distinct().Where(f => f != 0).ToList();
				var fillsElement = new XElement(Main + "fills", Pattern("none"), Pattern("gray125"));
				foreach (int fill in fills) fillsElement.Add(new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", "solid"),
					new XElement(Main + "fgColor", new XAttribute("rgb", "FF" + fill.ToString("X6"))), new XElement(Main + "bgColor", new XAttribute("indexed", 64)))));
				var borders = styles.Select(cell => cell.Borders).Distinct().ToList();
				var sides = new[] { "left", "top", "right", "bottom" };
				// Border flag bits are left, top, right and bottom (bits 0 to 3). The elements
				// must be written as left, right, top, bottom, which the index order 0, 2, 1, 3
				// produces.
				var borderElements = borders.Select(flags => new XElement(Main + "border",
					new[] { 0, 2, 1, 3 }.Select(i => new XElement(Main + sides[i], (flags & (1 << i)) == 0 ? null : new XAttribute("style", "thin"))),
					new XElement(Main + "diagonal")));
				// One xf per styles entry, in the same order as styleIds, so index 0 is the
				// default record and every s attribute points at its own record. Alignment codes 1
				// to 3 map to left, center, right and to top, center, bottom.
				var xfs = new XElement(Main + "cellXfs");
				foreach (var cell in styles) xfs.Add(new XElement(Main + "xf", new XAttribute("numFmtId", FormatId(cell.Format)),
					new XAttribute("fontId", fonts.IndexOf(cell.TextStyle)), new XAttribute("fillId", cell.Fill == 0 ? 0 : fills.IndexOf(cell.Fill) + 2),
					new XAttribute("borderId", borders.IndexOf(cell.Borders)), new XAttribute("xfId", 0), new XAttribute("applyNumberFormat", 1),
					new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), cell.Borders == 0 ? null : new XAttribute("applyBorder", 1),
					cell.Wrap || cell.Horizontal != 0 || cell.Vertical != 0 ? new XAttribute("applyAlignment", 1) : null,
					cell.Wrap || cell.Horizontal != 0 || cell.Vertical != 0 ? new XElement(Main + "alignment", cell.Wrap ? new XAttribute("wrapText", 1) : null,
					cell.Horizontal == 0 ? null : new XAttribute("horizontal", new[] { "", "left", "center", "right" }[cell.Horizontal]),
					cell.Vertical == 0 ? null : new XAttribute("vertical", new[] { "", "top", "center", "bottom" }[cell.Vertical])) : null));
				// Id 164 is declared only when some style uses dd.MM.yyyy, matching that format's
				// entry in FormatIds.
				var numFormats = styles.Any(style => style.Format == "dd.MM.yyyy") ? new XElement(Main + "numFmts", new XAttribute("count", 1),
					new XElement(Main + "numFmt", new XAttribute("numFmtId", 164), new XAttribute("formatCode", "dd.mm.yyyy"))) : null;
				Put(zip, "xl/styles.xml", new XElement(Main + "styleSheet", numFormats, fontsElement, fillsElement, new XElement(Main + "borders", borderElements),
				new XElement(Main + "cellStyleXfs", new XElement(Main + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
				xfs, new XElement(Main + "cellStyles", new XElement(Main + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0)))));
			} revision = FileRevision(temp); }, expectedRevision: expectedRevision, backup: backup); return revision; }

		/// <summary>
		/// Prepares stored formula text for XLSX. B2# becomes _xlfn.ANCHORARRAY(B2), FILTER and
		/// SORT get _xlfn._xlws., the listed newer functions get _xlfn., and quoted parts and other
		/// names are returned as found. For example, SORT("x",A1#) becomes
		/// _xlfn._xlws.SORT("x",_xlfn.ANCHORARRAY(A1)). Names are upper-cased only when a prefix is
		/// added.
		/// </summary>
		private static string ExportFormula(string source) { return ExcelToken.Replace(source, match => {
			if (match.Groups["a"].Success) return "_xlfn.ANCHORARRAY(" + match.Groups["a"].Value + ")";
			if (match.Groups["quoted"].Success) return match.Value;
			switch (match.Value.ToUpperInvariant()) {
				case "FILTER": case "SORT": return "_xlfn._xlws." + match.Value.ToUpperInvariant();
				case "UNIQUE": case "XMATCH": case "SORTBY": case "SWITCH": case "HSTACK": case "VSTACK": case "MINIFS": case "MAXIFS": case "CONCAT": case "TAKE": case "DROP": case "IFNA": case "DAYS": case "LET": case "IFS": case "XOR":
				case "TEXTSPLIT": case "TEXTAFTER": case "TEXTBEFORE": case "CHOOSECOLS": case "CHOOSEROWS": case "XLOOKUP": case "RANK.EQ": case "STDEV.S": case "STDEV.P": case "SEQUENCE":
				case "TEXTJOIN": case "PERCENTILE.INC": case "VAR.S": case "VAR.P":
					return "_xlfn." + match.Value.ToUpperInvariant();
				default: return match.Value; } }); }
		/// <summary>
		/// Reverses ExportFormula for imported formulas. _xlfn.ANCHORARRAY(B2) becomes B2#, the
		/// _xlfn. or _xlfn._xlws. prefix is dropped from function names (keeping their case), and
		/// quoted text is returned unchanged.
		/// </summary>
		private static string ImportFormula(string source) { return ImportToken.Replace(source, match => {
			if (match.Groups["a"].Success) return match.Groups["a"].Value + "#";
			if (match.Groups["f"].Success) return match.Groups["f"].Value;
			return match.Value; }); }
		/// <summary>
		/// Adds one cell's value element. Dates become serial numbers through
		/// Calculator.DateSerial. Booleans get t="b" with 1 or 0. An error gets t="e" only for the
		/// seven listed codes; any other error writes no value. Text is a cached t="str" result
		/// after a formula, or an inline string with preserved spaces otherwise. A null value adds
		/// nothing.
		/// </summary>
		static void WriteValue(XElement xml, object value, bool formula) {
			if (value is DateTime) value = Calculator.DateSerial((DateTime)value);
			if (value is double) xml.Add(new XElement(Main + "v", value));
			else if (value is bool) { xml.SetAttributeValue("t", "b"); xml.Add(new XElement(Main + "v", (bool)value ? 1 : 0)); }
			else if (value is FormulaError) { var error = ((FormulaError)value).Message; if (new[] { "#N/A", "#VALUE!", "#DIV/0!", "#REF!", "#NAME?", "#NUM!", "#NULL!" }.Contains(error)) { xml.SetAttributeValue("t", "e"); xml.Add(new XElement(Main + "v", error)); } }
			else if (value is string) { xml.SetAttributeValue("t", formula ? "str" : "inlineStr"); if (formula) xml.Add(new XElement(Main + "v", value)); else xml.Add(new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value))); }
		}
		/// <summary>
		/// Metadata part declaring the single dynamic-array type and the single cell-metadata
		/// block; cm="1" on array formula cells refers to that block. The attribute set, the names
		/// and the ext uri are fixed values, written as they stand.
		/// </summary>
		static XElement DynamicMetadata() {
			var xda = (XNamespace)"http://schemas.microsoft.com/office/spreadsheetml/2017/dynamicarray";
			var type = new XElement(Main + "metadataType", new XAttribute("name", "XLDAPR"), new XAttribute("minSupportedVersion", 120000));
			foreach (var name in "copy pasteAll pasteValues merge splitFirst rowColShift clearFormats clearComments assign coerce cellMeta".Split()) type.Add(new XAttribute(name, 1));
			return new XElement(Main + "metadata",
				new XAttribute(XNamespace.Xmlns + "xda", xda),
				new XElement(Main + "metadataTypes", new XAttribute("count", 1), type),
				new XElement(Main + "futureMetadata", new XAttribute("name", "XLDAPR"), new XAttribute("count", 1),
					new XElement(Main + "bk", new XElement(Main + "extLst", new XElement(Main + "ext",
						new XAttribute("uri", "{bdbb8cdc-fa1e-496e-a857-3c3f30c029c3}"), new XElement(xda + "dynamicArrayProperties",
							new XAttribute("fDynamic", 1), new XAttribute("fCollapsed", 0)))))),
				new XElement(Main + "cellMetadata", new XAttribute("count", 1), new XElement(Main + "bk",
					new XElement(Main + "rc", new XAttribute("t", 1), new XAttribute("v", 0)))));
		}
		/// <summary>
		/// A fill holding only a pattern type, used for the two reserved fills.
		/// </summary>
		static XElement Pattern(string name) { return new XElement(Main + "fill", new XElement(Main + "patternFill", new XAttribute("patternType", name))); }
		/// <summary>
		/// Validate ensures that format is in Formats. The parallel array then gives the XLSX id:
		/// "0%" at index 5 gives 9.
		/// </summary>
		static int FormatId(string format) { return FormatIds[Array.IndexOf(Formats, format)]; }
		/// <summary>
		/// Relationship types are the Office relationships namespace plus a suffix, e.g.
		/// .../relationships/worksheet.
		/// </summary>
		static XElement Relationship(string id, string type, string target) { return new XElement(Relations + "Relationship", new XAttribute("Id", id), new XAttribute("Type", Office.NamespaceName + "/" + type), new XAttribute("Target", target)); }
		/// <summary>
		/// Content-type override for one part, such as ...spreadsheetml.worksheet+xml for a sheet.
		/// </summary>
		static XElement Override(string part, string type) { return new XElement(Types + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml." + type + "+xml")); }
		/// <summary>
		/// Writes root as a new compressed entry. Newlines are entitized so that carriage returns
		/// inside text survive when the part is parsed again.
		/// </summary>
		static void Put(ZipArchive zip, string part, XElement root) { using (var stream = zip.CreateEntry(part, CompressionLevel.Optimal).Open()) using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize })) root.Save(writer); }
		/// <summary>
		/// Loads one part. An absent part is an error unless it is optional, in which case the
		/// result is null. Parts over 64,000,000 uncompressed bytes and DTDs are refused, and
		/// parsing stops beyond 64,000,000 characters. Whitespace is preserved so text values keep
		/// their spaces.
		/// </summary>
		static XElement Get(ZipArchive zip, string part, bool optional = false) { var entry = zip.GetEntry(part); if (entry == null) { if (optional) return null; throw new InvalidDataException("Missing XLSX part " + part); } if (entry.Length > 64000000L) throw new InvalidDataException("An XLSX part exceeds the size limit."); using (var stream = entry.Open()) using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 64000000L })) return XElement.Load(reader, LoadOptions.PreserveWhitespace); }

		/// <summary>
		/// Reads without computing a revision.
		/// </summary>
		public static Book ReadXlsx(string path) { using (var stream = File.OpenRead(path)) return ReadXlsx(stream); }
		/// <summary>
		/// Hashes the file, rewinds, and parses the same open stream, so the revision describes
		/// exactly the bytes that were read.
		/// </summary>
		public static Book ReadXlsx(string path, out string revision) {
			using (var stream = File.OpenRead(path)) { revision = FileRevision(stream); stream.Position = 0; return ReadXlsx(stream); } }
		/// <summary>
		/// Reads workbook.xml, the relationships, the shared strings and the styles once, then each
		/// sheet in workbook order. For each sheet, spill children and shared formula definitions
		/// are collected first, because the main cell loop needs both. TryUpdateXlsx relies on this
		/// sheet order when it pairs sheets by index.
		/// </summary>
		static Book ReadXlsx(Stream input) {
		var book = new Book(); book.Sheets.Clear();
		// leaveOpen is true because the caller owns the stream.
		using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read, true)) {
			var workbook = Get(zip, "xl/workbook.xml");
			var prop = workbook.Element(Main + "workbookPr");
			// Workbooks that use the 1904 date system are refused rather than read.
			if (prop != null && ((string)prop.Attribute("date1904") == "1" || (string)prop.Attribute("date1904") == "true")) throw new InvalidDataException("This workbook uses the 1904 date system. Convert it to the 1900 date system before opening it in wellavel.");
			var metadata = Get(zip, "xl/metadata.xml", true);
			// Array formulas are accepted only when metadata.xml declares the dynamic-array type;
			// ReadSpillChildren enforces this.
			bool hasDynamicMetadata = metadata != null && metadata.Descendants(Main + "metadataType").Any(t => (string)t.Attribute("name") == "XLDAPR");
			// Maps relationship ids to targets. External targets are left out, so a sheet pointing
			// at one fails the lookup below.
			var rels = Get(zip, "xl/_rels/workbook.xml.rels").Elements(Relations + "Relationship").Where(e => (string)e.Attribute("TargetMode") != "External")
				.ToDictionary(e => (string)e.Attribute("Id"), e => (string)e.Attribute("Target")); // external targets are not resolved
			// Shared strings in order; the index in a t="s" cell selects from this list. A
			// workbook without the part has none.
			var strings = Get(zip, "xl/sharedStrings.xml", true)?.Elements(Main + "si").Select(ReadString).ToList() ?? new List<string>();
			// Cell formats indexed by xf, matching the s attribute on cells.
			var styles = ReadStyles(Get(zip, "xl/styles.xml", true));
			var sheets = workbook.Element(Main + "sheets"); if (sheets == null) throw new InvalidDataException("The XLSX contains no readable sheets.");
			int parsedCells = 0;
			foreach (var xmlSheet in sheets.Elements(Main + "sheet")) {
				CheckReadCancellation(); if (book.Sheets.Count >= MaxSheets) throw new InvalidDataException("The XLSX exceeds the sheet limit.");
				var sheet = new Sheet { Name = (string)xmlSheet.Attribute("name") };
				string target; if (!rels.TryGetValue((string)xmlSheet.Attribute(Office + "id") ?? "", out target)) throw new InvalidDataException("The XLSX has an unresolved worksheet.");
				// The target is resolved relative to xl/workbook.xml under a placeholder host.
				// worksheets/sheet1.xml becomes xl/worksheets/sheet1.xml, and the absolute path
				// /xl/worksheets/sheet2.xml becomes xl/worksheets/sheet2.xml. An absolute URI
				// changes the host and is refused.
				var resolved = new Uri(new Uri("http://cellwork.invalid/xl/workbook.xml"), target);
				if (resolved.Host != "cellwork.invalid") throw new InvalidDataException("External worksheet parts are unsupported.");
				var worksheet = Get(zip, Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/')));
				var merges = worksheet.Element(Main + "mergeCells");
				// Merge ranges are taken as written; Validate checks them once the book is
				// complete.
				if (merges != null) sheet.Merges = merges.Elements(Main + "mergeCell").Select(node => (string)node.Attribute("ref")).ToList();
				var sheetData = worksheet.Element(Main + "sheetData"); if (sheetData == null) throw new InvalidDataException("Unsupported XLSX sheet type.");
				// A lazy query over the sheet's cells. It is enumerated three times: by the two
				// helpers and by the loop below.
				var cells = sheetData.Elements(Main + "row").Elements(Main + "c");
				var spillChildren = ReadSpillChildren(cells, hasDynamicMetadata);
				var sharedFormulas = ReadSharedFormulas(cells);
				foreach (var e in cells) { CheckReadCancellation();
					string valueText = (string)e.Element(Main + "v") ?? ""; var formula = e.Element(Main + "f"); string type = (string)e.Attribute("t"); int styleId = (int?)e.Attribute("s") ?? 0;
					// A cell with no formula, no value, no inline string and the default style
					// carries nothing. It is skipped before its address is even parsed.
					if (formula == null && valueText.Length == 0 && type != "inlineStr" && styleId == 0) continue;
					int key; if (!Book.TryAddress((string)e.Attribute("r"), out key)) throw new InvalidDataException("The XLSX contains cells outside the supported sheet dimensions.");
					// The style entry is copied so that setting this cell's text leaves the list
					// entry untouched. An unknown style id gives a plain cell.
					Cell cell = styleId >= 0 && styleId < styles.Count ? styles[styleId].Copy() : new Cell();
					if (formula != null) { string formulaType = (string)formula.Attribute("t");
						if (formulaType == "shared") {
							Tuple<int, string> shared;
							if (!sharedFormulas.TryGetValue((string)formula.Attribute("si") ?? "", out shared)) throw new InvalidDataException("A shared formula has no definition.");
							// A shared formula is the defining cell's text moved by this cell's
							// row and column offset from that cell. A cell at D5 using a
							// definition at B2 moves it by 3 rows and 2 columns.
							cell.Text = Book.MoveFormula(shared.Item2, key / Book.Columns - shared.Item1 / Book.Columns, key % Book.Columns - shared.Item1 % Book.Columns);
						} else {
							// Only normal and array formulas are read. Any other type, such as a
							// data-table formula, stops the import.
							if (formulaType != null && formulaType != "normal" && formulaType != "array") throw new InvalidDataException("This workbook uses unsupported data-table formulas.");
							cell.Text = "=" + ImportFormula(formula.Value);
						}
					} else if (!spillChildren.Contains(key)) {
						if (type == "s") { int index; if (!int.TryParse(valueText, out index) || index < 0 || index >= strings.Count) throw new InvalidDataException("Invalid XLSX string index."); cell.Text = LiteralText(strings[index]); }
						else if (type == "inlineStr") cell.Text = LiteralText(ReadString(e.Element(Main + "is")));
						else if (type == "e") cell.Text = Regex.IsMatch(valueText, @"^#(?:N/A|VALUE!|DIV/0!|REF!|NAME\?|NUM!|NULL!|SPILL!|CALC!)$") ? "=" + valueText : LiteralText(valueText);
						// Imported text values are literal regardless of leading apostrophes or equals signs.
						else if (type == "str") cell.Text = LiteralText(valueText);
						else if (type == "b") cell.Text = valueText == "1" ? "TRUE" : "FALSE";
						else cell.Text = valueText;
					}
					// Only non-empty cells count toward the limit, and the count runs across all
					// sheets.
					if (!cell.Empty && ++parsedCells > MaxCells) throw new InvalidDataException("The XLSX exceeds the populated cell limit.");
					if (sheet.Cells.ContainsKey(key)) throw new InvalidDataException("Duplicate XLSX cell address.");
					sheet.Write(key, cell);
				}
				book.Sheets.Add(sheet);
			}
		}
		Validate(book); return book;
	}

	/// <summary>
	/// Maps each shared-formula id to the key of its defining cell and its imported formula text
	/// with '='. Only the defining cell carries formula text; cells that just refer to the id are
	/// skipped here. An empty or repeated id, or a bad address, stops the import.
	/// </summary>
	private static Dictionary<string, Tuple<int, string>> ReadSharedFormulas(IEnumerable<XElement> elements) {
		var shared = new Dictionary<string, Tuple<int, string>>(StringComparer.Ordinal);
		foreach (var e in elements) { CheckReadCancellation();
			var formula = e.Element(Main + "f");
			if (formula == null || (string)formula.Attribute("t") != "shared" || formula.Value.Length == 0) continue;
			string id = (string)formula.Attribute("si");
			int baseAddress;
			if (string.IsNullOrEmpty(id) || shared.ContainsKey(id) || !Book.TryAddress((string)e.Attribute("r"), out baseAddress))
				throw new InvalidDataException("Invalid shared formula definition.");
			shared.Add(id, Tuple.Create(baseAddress, "=" + ImportFormula(formula.Value))); }
		return shared;
	}
	/// <summary>
	/// Returns the keys covered by dynamic arrays, excluding the anchors. Each array formula needs
	/// the dynamic metadata and cm="1"; legacy array formulas are refused. The ref must start at
	/// the anchor, cover at most 100,000 cells and overlap no other array. For an anchor at B3 with
	/// ref B3:C5, the children are C3, B4, C4, B5 and C5.
	/// </summary>
	private static HashSet<int> ReadSpillChildren(IEnumerable<XElement> cells, bool hasDynamicMetadata) {
		var children = new HashSet<int>();
		var anchors = new HashSet<int>();
		foreach (var e in cells) {
			CheckReadCancellation();
			var formula = e.Element(Main + "f"); if (formula == null || (string)formula.Attribute("t") != "array") continue;
			if (!hasDynamicMetadata || (string)e.Attribute("cm") != "1") throw new InvalidDataException("Legacy array formulas are unsupported.");
			var range = (((string)formula.Attribute("ref")) ?? "").Split(':');
			int anchor, first;
				// Stays -1 for a one-cell ref, which has no children.
				int last = -1;
			if (!Book.TryAddress((string)e.Attribute("r"), out anchor) || !Book.TryAddress(range[0], out first)
				|| anchor != first || range.Length > 2 || range.Length == 2 && !Book.TryAddress(range[1], out last))
				throw new InvalidDataException("Invalid dynamic array range.");
			// Catches a later anchor that falls inside an earlier range. The inner loop catches an
			// earlier anchor that falls inside a later range.
			if (!anchors.Add(anchor) || children.Contains(anchor)) throw new InvalidDataException("Overlapping dynamic arrays.");
			if (last != -1) {
				int firstRow = first / Book.Columns, firstColumn = first % Book.Columns, lastRow = last / Book.Columns, lastColumn = last % Book.Columns;
				if (firstRow > lastRow || firstColumn > lastColumn || (long)(lastRow - firstRow + 1) * (lastColumn - firstColumn + 1) > 100000)
					throw new InvalidDataException("Unsupported dynamic array range.");
				for (int row = firstRow; row <= lastRow; row++) for (int column = firstColumn; column <= lastColumn; column++) {
					int key = Book.Key(row, column);
					if (key != anchor && (anchors.Contains(key) || !children.Add(key) || children.Count > MaxCells))
						throw new InvalidDataException("Overlapping or oversized dynamic arrays.");
			} }
		}
		return children;
	}
	/// <summary>
	/// Prefixes the apostrophe that marks text as literal throughout this code, so =A1 becomes '=A1
	/// and 007 becomes '007. Empty text stays empty, so the cell still counts as empty.
	/// </summary>
	static string LiteralText(string value) { return value.Length == 0 ? "" : "'" + value; }
		/// <summary>
		/// Joins the plain t element with the t elements of rich-text runs. Other children, such as
		/// phonetic runs, are ignored. A null element gives empty text.
		/// </summary>
		static string ReadString(XElement root) { return root == null ? "" : string.Concat(root.Elements(Main + "t").Concat(root.Elements(Main + "r").Elements(Main + "t")).Select(t => t.Value)); }
		/// <summary>
		/// A font property is on when its element exists, unless val is 0, false or none. So &lt;u
		/// val="none"/&gt; is off and &lt;b/&gt; is on.
		/// </summary>
		static bool ExcelFontFlag(XElement font, string property) {
			var element = font == null ? null : font.Element(Main + property);
			if (element == null) return false;
			string value = (string)element.Attribute("val");
			return value != "0" && value != "false" && value != "none";
		}
		/// <summary>
		/// Returns 1, 2 or 3 when the attribute equals first, middle or last, and 0 for anything
		/// else, including a missing element.
		/// </summary>
		static int AlignmentCode(XElement element, XName attribute, string first, string middle, string last) {
			string value = element == null ? null : (string)element.Attribute(attribute);
			return value == first ? 1 : value == middle ? 2 : value == last ? 3 : 0;
		}
		/// <summary>
		/// Builds one Cell per cellXfs xf, in order, so a cell's s attribute indexes the result.
		/// Missing sections act as empty lists, and ids pointing outside their list give defaults.
		/// </summary>
		static List<Cell> ReadStyles(XElement root) {
			var result = new List<Cell>();
			if (root == null) return result;
			var fonts = (root.Element(Main + "fonts") ?? new XElement("empty")).Elements(Main + "font").ToList();
			var borders = (root.Element(Main + "borders") ?? new XElement("empty")).Elements(Main + "border").ToList();
			var fills = (root.Element(Main + "fills") ?? new XElement("empty")).Elements(Main + "fill").ToList();
			var dateFormatIds = new HashSet<int>((root.Element(Main + "numFmts") ?? new XElement("empty")).Elements(Main + "numFmt").Where(e => string.Equals((string)e.Attribute("formatCode"), "dd.mm.yyyy", StringComparison.OrdinalIgnoreCase)).Select(e => (int?)e.Attribute("numFmtId") ?? -1));
			foreach (var xf in (root.Element(Main + "cellXfs") ?? new XElement("empty")).Elements(Main + "xf")) {
				int fontId = (int?)xf.Attribute("fontId") ?? 0, fillId = (int?)xf.Attribute("fillId") ?? 0, formatId = (int?)xf.Attribute("numFmtId") ?? 0;
				// A custom id whose code is dd.mm.yyyy maps to dd.MM.yyyy. A built-in id maps
				// through FormatIds, so 14 gives yyyy-MM-dd while 3 gives no format. Any other
				// custom id gives the general format.
				int formatIndex = dateFormatIds.Contains(formatId) ? Array.IndexOf(Formats, "dd.MM.yyyy") : formatId < 164 ? Array.IndexOf(FormatIds, formatId) : -1;
				var font = fontId >= 0 && fontId < fonts.Count ? fonts[fontId] : null;
				int fill = 0;
				if (fillId >= 0 && fillId < fills.Count) {
					// Only an 8-digit ARGB fgColor is read, dropping the alpha, so FFFF0000 gives
					// 0xFF0000. Theme or indexed colours leave the fill at 0.
					var color = fills[fillId].Descendants(Main + "fgColor").FirstOrDefault(); string value = color == null ? "" : (string)color.Attribute("rgb") ?? "";
					if (value.Length == 8) int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out fill);
				}
				var alignmentElement = xf.Element(Main + "alignment");
				int horizontal = AlignmentCode(alignmentElement, "horizontal", "left", "center", "right");
				int vertical = AlignmentCode(alignmentElement, "vertical", "top", "center", "bottom");
				int borderId = (int?)xf.Attribute("borderId") ?? 0, borderFlags = 0;
				if (borderId >= 0 && borderId < borders.Count) {
					string[] sides = { "left", "top", "right", "bottom" };
					for (int i = 0; i < sides.Length; i++) { var side = borders[borderId].Element(Main + sides[i]);
						string value = side == null ? null : (string)side.Attribute("style");
						if (!string.IsNullOrEmpty(value) && value != "none") borderFlags |= 1 << i; }
				}
				string wrap = alignmentElement == null ? null : (string)alignmentElement.Attribute("wrapText");
				// LayoutStyle packs horizontal alignment into bits 0-1, vertical alignment into
				// bits 2-3 and border flags into bits 4-7. Center, bottom, and left plus bottom
				// borders give 2 | 3 << 2 | 9 << 4 = 158.
				result.Add(new Cell { Bold = ExcelFontFlag(font, "b"), Italic = ExcelFontFlag(font, "i"), Underline = ExcelFontFlag(font, "u"), Strike = ExcelFontFlag(font, "strike"), Fill = fill,
					Format = formatIndex < 0 ? "" : Formats[formatIndex], Wrap = wrap == "1" || wrap == "true", LayoutStyle = horizontal | vertical << 2 | borderFlags << 4 });
			} return result;
		}
		// Merges every CSV/TSV file of a folder into one sheet, optionally joined with a lookup file.
		internal static RecipeResult RunImportRecipe(ImportRecipe recipe) {
			// The lookup file is compared by full path, so it is never merged as a data file even
			// when it sits in the same folder. At most 1001 files are taken, which is enough to
			// tell that a folder has more than 1000. They are then sorted by name ignoring case,
			// so files merge in a fixed order.
			if (!recipe.Valid()) throw new InvalidDataException("Ungültiges Importrezept.");
			string lookupPath = recipe.Lookup.Length == 0 ? null : Path.GetFullPath(recipe.Lookup);
			var sources = Directory.EnumerateFiles(recipe.Folder, "*", SearchOption.TopDirectoryOnly).Where(file => (string.Equals(Path.GetExtension(file), ".csv", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetExtension(file), ".tsv", StringComparison.OrdinalIgnoreCase)) && !string.Equals(Path.GetFullPath(file), lookupPath, StringComparison.OrdinalIgnoreCase)).Take(1001).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
			if (sources.Length == 0 || sources.Length > 1000) throw new InvalidDataException("Der Ordner muss zwischen 1 und 1.000 CSV- oder TSV-Dateien enthalten.");
			// Date column names are split on semicolons, trimmed, and compared without case.
			var dateColumns = new HashSet<string>(recipe.Dates.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()), StringComparer.OrdinalIgnoreCase);
			// headings and columns are shared across all files. A heading seen in several files
			// fills one column, placed where it first appeared.
			var result = new RecipeResult(); var headings = new List<string>(); var columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var lookups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			RecipeSource lookupSource = lookupPath == null ? null : LoadRecipeSource(lookupPath); int lookupKeyColumn = -1;
			var lookupHeadings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Every lookup column except the key gets the "Nachschlage." prefix. Lookup keys lose
			// their literal apostrophe and are trimmed, and they must be non-empty and unique.
			if (lookupSource != null) {
				lookupKeyColumn = Array.FindIndex(lookupSource.Headings, name => string.Equals(name, recipe.Key, StringComparison.OrdinalIgnoreCase));
				if (lookupKeyColumn < 0) throw new InvalidDataException("Die Nachschlagedatei enthält die Schlüsselspalte nicht.");
				for (int lookupColumn = 0; lookupColumn < lookupSource.Headings.Length; lookupColumn++) if (lookupColumn != lookupKeyColumn) lookupHeadings.Add("Nachschlage." + lookupSource.Headings[lookupColumn]);
				foreach (int row in lookupSource.Rows) { CheckReadCancellation(); string keyValue = RecipeKey(lookupSource.Page.Read(Book.Key(row, lookupKeyColumn)).Text);
					if (keyValue.Length == 0 || lookups.ContainsKey(keyValue)) throw new InvalidDataException("Die Nachschlagedatei enthält leere oder doppelte Schlüssel.");
					lookups.Add(keyValue, row); } }
			foreach (string file in sources) { CheckReadCancellation(); var source = LoadRecipeSource(file); result.Files++;
				// A source heading equal to a prefixed lookup heading would share that column, so
				// the file is refused.
				if (source.Headings.Any(lookupHeadings.Contains)) throw new InvalidDataException(Path.GetFileName(file) + " enthält eine Überschrift, die mit einer Nachschlagespalte kollidiert.");
				var sourceColumns = source.Headings.Select(name => RecipeColumn(name, headings, columns)).ToArray();
				// Lookup columns are placed right after the first file's own columns, in
				// alphabetical order. Later calls find them already present and change nothing.
				foreach (string heading in lookupHeadings.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)) RecipeColumn(heading, headings, columns);
				int sourceKeyColumn = lookupSource == null ? -1 : Array.FindIndex(source.Headings, name => string.Equals(name, recipe.Key, StringComparison.OrdinalIgnoreCase));
				if (lookupSource != null && sourceKeyColumn < 0) throw new InvalidDataException(Path.GetFileName(file) + " enthält die Schlüsselspalte „" + recipe.Key + "“ nicht.");
				foreach (int inputRow in source.Rows) { CheckReadCancellation();
					var cells = new Dictionary<int, Cell>(); bool accepted = true;
					for (int column = 0; column < sourceColumns.Length; column++) {
						var cell = source.Page.Read(Book.Key(inputRow, column)).Copy();
						// Values in date columns, after dropping a leading apostrophe and
						// trimming, must parse as yyyy-MM-dd, d.M.yyyy or dd.MM.yyyy with a year
						// of at least 1900. They are stored as ISO text with the dd.MM.yyyy
						// format. A failure rejects the whole row with a warning.
						if (cell.Text.Length > 0 && dateColumns.Contains(source.Headings[column])) { DateTime parsed;
							if (!DateTime.TryParseExact(RecipeKey(cell.Text), new[] { "yyyy-MM-dd", "d.M.yyyy", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || parsed.Year < 1900) {
								result.Warn(Path.GetFileName(file) + ", Zeile " + (inputRow + 1) + ": Datum in „" + source.Headings[column] + "“."); accepted = false; break; }
							cell.Text = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); cell.Format = "dd.MM.yyyy"; }
						if (!cell.Empty) cells.Add(sourceColumns[column], cell);
					}
					if (!accepted) continue;
					// The join matches the row's key text, cleaned the same way as the lookup
					// keys; no match rejects the row. Lookup values are copied into their prefixed
					// columns, and a source cell already in such a column stops the import.
					if (lookupSource != null) {
						string keyValue = RecipeKey(source.Page.Read(Book.Key(inputRow, sourceKeyColumn)).Text);
						int lookupRow; if (!lookups.TryGetValue(keyValue, out lookupRow)) { result.Warn(Path.GetFileName(file) + ", Zeile " + (inputRow + 1) + ": kein Treffer für „" + keyValue + "“."); continue; }
						for (int lookupColumn = 0; lookupColumn < lookupSource.Headings.Length; lookupColumn++) {
							if (lookupColumn == lookupKeyColumn) continue;
							int destination = RecipeColumn("Nachschlage." + lookupSource.Headings[lookupColumn], headings, columns); if (cells.ContainsKey(destination)) throw new InvalidDataException("Der Name „" + headings[destination] + "“ kollidiert mit einer Nachschlagespalte.");
							var value = lookupSource.Page.Read(Book.Key(lookupRow, lookupColumn)); if (!value.Empty) cells.Add(destination, value.Copy()); } }
					// Row 0 holds the headings, so at most Book.Rows - 1 data rows fit. The
					// projected count includes one heading cell per column.
					if (result.Accepted >= Book.Rows - 1 || result.Sheet.Cells.Count + cells.Count + headings.Count > MaxCells) throw new InvalidDataException("Die zusammengeführten Daten überschreiten das Arbeitsblattlimit.");
					// Accepted rows are written one after another from row 1, so rejected rows
					// leave no gaps.
					foreach (var pair in cells) result.Sheet.Write(Book.Key(result.Accepted + 1, pair.Key), pair.Value); result.Accepted++;
				} }
			// Headings are written last, bold and literal, because the set of columns is complete
			// only after the last file.
			for (int column = 0; column < headings.Count; column++) result.Sheet.Write(column, new Cell { Text = LiteralText(headings[column]), Bold = true });
			return result;
		}
		/// <summary>
		/// Returns the column of name, adding it at the end when new. A merge may have at most
		/// Book.Columns columns.
		/// </summary>
		static int RecipeColumn(string name, List<string> headings, Dictionary<string, int> columns) {
			// columns ignores case, so Amount and AMOUNT share one column and the first spelling
			// becomes the heading.
			int existing; if (columns.TryGetValue(name, out existing)) return existing;
			if (headings.Count >= Book.Columns) throw new InvalidDataException("Die zusammengeführten Daten enthalten zu viele Spalten.");
			existing = headings.Count; headings.Add(name); columns.Add(name, existing); return existing;
		}
		/// <summary>
		/// Drops one leading apostrophe (the literal marker the readers add) and trims, so '007
		/// with a trailing space gives 007.
		/// </summary>
		static string RecipeKey(string value) { return (value.StartsWith("'") ? value.Substring(1) : value).Trim(); }
		/// <summary>
		/// Reads one input with tab as the delimiter for .tsv files and with detection otherwise.
		/// The first populated row holds the headings, and its width is the widest used column in
		/// the whole file. A data cell to the right of the last heading therefore yields an empty
		/// heading and fails. Headings must be 1 to 255 characters long and unique without case.
		/// </summary>
		static RecipeSource LoadRecipeSource(string filename) {
			var page = ReadDelimited(filename, Path.GetExtension(filename).Equals(".tsv", StringComparison.OrdinalIgnoreCase) ? '\t' : (char?)null).Sheets[0];
			var rows = page.Cells.Keys.Select(key => key / Book.Columns).Distinct().OrderBy(row => row).ToList();
			if (rows.Count == 0) throw new InvalidDataException(Path.GetFileName(filename) + " enthält keine Überschrift.");
			int first = rows[0], width = page.Cells.Keys.Max(key => key % Book.Columns) + 1;
			var headings = Enumerable.Range(0, width).Select(col => RecipeKey(page.Read(Book.Key(first, col)).Text)).ToArray();
			if (headings.Any(name => name.Length == 0 || name.Length > 255) || headings.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headings.Length) throw new InvalidDataException(Path.GetFileName(filename) + " benötigt eindeutige Überschriften in allen belegten Spalten.");
			return new RecipeSource { Page = page, Headings = headings, Rows = rows.Skip(1).ToList() }; }
		// Memory-safe CSV/TSV import (strict UTF-8 first, Windows-1252 fallback)
		public static Book ReadDelimited(string path, char? separator = null) {
			// Input larger than 64,000,000 bytes is refused before reading. A strict UTF-8 pass is
			// tried first; one invalid byte anywhere restarts the whole read as code page 1252.
			if (new FileInfo(path).Length > 64000000L) throw new InvalidDataException("This delimited file is too large.");
			try { return ReadDelimited(path, StrictUtf8, separator); }
			catch (DecoderFallbackException) { return ReadDelimited(path, Encoding.GetEncoding(1252), separator); }
		}
		/// <summary>
		/// A first line of exactly five characters, such as sep=;, names the delimiter and is then
		/// skipped; an explicit separator still wins over it. With neither, DetectDelimiter
		/// chooses. Both readers detect byte-order marks, so a mark overrides encoding. Empty
		/// fields add no cells, and each field becomes a cell through ParseDelimitedCell.
		/// </summary>
		static Book ReadDelimited(string path, Encoding encoding, char? separator) {
			string first;
			using (var reader = new StreamReader(path, encoding, true)) first = reader.ReadLine();
			bool hasSepLine = first != null && first.Length == 5 && first.StartsWith("sep=", StringComparison.OrdinalIgnoreCase) && ",;\t|".IndexOf(first[4]) >= 0;
			char delimiter = separator ?? (hasSepLine ? first[4] : DetectDelimiter(path, encoding));
			// The data goes into the sheet that the new Book starts with.
			var book = new Book(); Sheet sheet = book.Sheets[0];
			using (var reader = new StreamReader(path, encoding, true)) { if (hasSepLine) reader.ReadLine();
				// Empty fields add no cells. Rows count from 0, and at most Book.Rows are allowed.
				int rowNumber = 0; foreach (var row in Delimited.Read(reader, delimiter)) { CheckReadCancellation(); if (rowNumber >= Book.Rows) throw new InvalidDataException("The file exceeds the sheet dimensions."); for (int col = 0; col < row.Count; col++) { string raw = row[col]; if (raw.Length == 0) continue; if (sheet.Cells.Count >= MaxCells) throw new InvalidDataException("The file exceeds the populated cell limit."); sheet.Write(Book.Key(rowNumber, col), ParseDelimitedCell(raw, delimiter)); } rowNumber++; }
			} Validate(book); return book;
		}
		/// <summary>
		/// Turns one non-empty field into a cell, trying in order: leading-zero identifiers kept as
		/// text; day.month.year dates with at least two dots; month/day/year dates only when the
		/// day is above 12, so the reading cannot be a swapped day and month; number clean-up for
		/// the delimiter; and finally CsvInput. Dates are stored as yyyy-MM-dd text with a display
		/// format.
		/// </summary>
		static Cell ParseDelimitedCell(string raw, char delimiter) {
			// Leading-zero identifiers must survive spreadsheet import verbatim. Do not parse them as numbers.
			if (LeadingZero.IsMatch(raw)) return new Cell { Text = "'" + raw };
			DateTime parsed;
			if (raw.IndexOf('.') != raw.LastIndexOf('.') && DateTime.TryParseExact(raw, GermanDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) && parsed.Year >= 1900) return new Cell { Text = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Format = "dd.MM.yyyy" };
			if (raw.IndexOf('/') >= 0 && DateTime.TryParseExact(raw, UsDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) && parsed.Year >= 1900 && parsed.Day > 12) return new Cell { Text = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Format = "yyyy-MM-dd" };
			// With a comma delimiter, a comma in a field can only be a thousands separator, so
			// 1,234.5 becomes 1234.5. 12,5 matches neither pattern and is left as it is.
			if (delimiter == ',' && raw.IndexOf(',') >= 0 && GroupedDecimal.IsMatch(raw)) raw = raw.Replace(",", "");
			else if ((delimiter == ';' || delimiter == '\t') && raw.IndexOf(',') >= 0 && DecimalComma.IsMatch(raw)) raw = raw.Replace(".", "").Replace(',', '.');
			return new Cell { Text = CsvInput(raw) };
		}
		/// <summary>
		/// Parses the first 32 rows with each candidate and ignores blank rows. Among rows with
		/// more than one field, the most common field count wins, with ties going to the larger
		/// count. The score is 1,000,000 times the share of rows with that count, plus 10 per
		/// field, plus 15 for semicolon if a field looks like a decimal comma. Ten rows of a;b;c
		/// give semicolon 1,000,030. Ties keep the earlier candidate, and comma is the fallback.
		/// </summary>
		static char DetectDelimiter(string path, Encoding encoding) {
			char best = ','; long bestScore = 0;
			foreach (char candidate in new[] { ',', ';', '\t', '|' }) {
				try {
					using (var reader = new StreamReader(path, encoding, true)) { var rows = Delimited.Read(reader, candidate).Take(32).Where(row => row.Any(field => field.Length > 0)).ToList();
						var grouping = rows.Where(row => row.Count > 1).GroupBy(row => row.Count).OrderByDescending(group => group.Count()).ThenByDescending(group => group.Key).FirstOrDefault();
						// If no row has more than one field, the candidate scores nothing, and an
						// empty rows list never reaches the division.
						if (grouping == null) continue;
						long score = 1000000L * grouping.Count() / rows.Count + grouping.Key * 10L;
						// Decimal-comma values favour the semicolon as separator.
						if (candidate == ';' && rows.SelectMany(row => row).Any(f => Regex.IsMatch(f, @"^[+-]?\d+,\d+$"))) score += 15;
						if (score > bestScore) { best = candidate; bestScore = score; }
					}
				} catch (InvalidDataException) { /* try the next delimiter */ }
			}
			return best;
		}
		/// <summary>
		/// Reads each sheet the reader exposes, one result set per sheet, as plain values with a
		/// number format. A declared area of RowCount × FieldCount above 30,000,000 cells is
		/// refused before that sheet's rows are read. Rows count from 0 in read order.
		/// </summary>
		public static Book ReadLegacyExcel(string path) {
			// Importing old binary Excel is intentionally limited to values and number formats. Macros are never executed.
			if (new FileInfo(path).Length > 64000000L) throw new InvalidDataException("This Excel file is too large.");
			// total counts populated cells across all sheets for AddImported.
			var book = EmptyBook(); int total = 0;
			using (FileStream stream = File.OpenRead(path))
			using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream)) {
				do { if (book.Sheets.Count >= MaxSheets) throw new InvalidDataException("This workbook has more than 100 worksheets.");
				var sheet = new Sheet { Name = reader.Name };
				if ((long)reader.RowCount * reader.FieldCount > 30000000L) throw new InvalidDataException("This Excel worksheet exceeds the import size limit.");
				// Null values are skipped before the dimension check, so empty columns beyond
				// Book.Columns do not fail the import.
				int row = 0;
				while (reader.Read()) { CheckReadCancellation(); for (int col = 0; col < reader.FieldCount; col++) { object value = reader.GetValue(col); if (value == null) continue; if (row >= Book.Rows || col >= Book.Columns) throw new InvalidDataException("Excel data exceeds the sheet dimensions.");
						// Built-in number format ids below 164 map through FormatIds; custom ones by
						// the format string the reader returns, in any letter case. Unknown ones give
						// the general format.
						int formatId = reader.GetNumberFormatIndex(col), formatIndex = formatId < 164 ? Array.IndexOf(FormatIds, formatId) : Array.FindIndex(Formats, format => format.Length > 0 && string.Equals(format, reader.GetNumberFormatString(col), StringComparison.OrdinalIgnoreCase));
						var cell = new Cell { Text = ImportedValue(value), Format = formatIndex < 0 ? "" : Formats[formatIndex] };
						AddImported(sheet, Book.Key(row, col), cell, ref total); } row++; }
				book.Sheets.Add(sheet);
				} while (reader.NextResult());
			} Validate(book); return book;
		}
		/// <summary>
		/// A Book with no sheets, for readers that add their own.
		/// </summary>
		private static Book EmptyBook() { var book = new Book(); book.Sheets.Clear(); return book; }
		/// <summary>
		/// Converts a reader value to cell text. Strings become literal and booleans TRUE or FALSE.
		/// A date at midnight from 1900 on becomes yyyy-MM-dd text; a date with a time, or before
		/// 1900, becomes literal yyyy-MM-dd HH:mm:ss text. A TimeSpan becomes literal text such as
		/// 01:30:00, and numbers become invariant text such as 2.5.
		/// </summary>
		private static string ImportedValue(object value) {
			if (value == null) return "";
			if (value is string) return LiteralText((string)value);
			if (value is bool) return (bool)value ? "TRUE" : "FALSE";
			if (value is DateTime) { var date = (DateTime)value; return date.TimeOfDay == TimeSpan.Zero && date.Year >= 1900 ?
				date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : LiteralText(date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); }
			if (value is TimeSpan) return LiteralText(((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture));
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Skips empty cells without counting them. Otherwise it checks the text length and the
		/// running total, which is shared across sheets through ref.
		/// </summary>
		private static void AddImported(Sheet sheet, int key, Cell cell, ref int total) {
			if (cell.Empty) return;
			if (cell.Text.Length > MaxText || ++total > MaxCells) throw new InvalidDataException("This file exceeds the supported cell limits.");
			sheet.Write(key, cell);
		}

		// Native import for ODS/FODS, including the most common readable value types.
		public static Book ReadOpenDocument(string path, bool flat, out string revision) {
			// Refuses files over 64,000,000 bytes and hashes the file for the revision. It then
			// rewinds and parses the same stream: a flat file as one XML document, a package
			// through content.xml plus the optional styles.xml.
			if (new FileInfo(path).Length > 64000000L) throw new InvalidDataException("This OpenDocument file is too large.");
			using (var stream = File.OpenRead(path)) { revision = FileRevision(stream); stream.Position = 0;
				if (flat) return ReadOdfDocument(LoadOdfXml(stream), null);
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true)) return ReadOdfDocument(Get(zip, "content.xml"), Get(zip, "styles.xml", true));
			}
		}
		/// <summary>
		/// True when saving book as OpenDocument would keep only the value of some formula, because
		/// the formula spills or ToOpenFormula cannot translate it. Prepare is called before
		/// SpillAt is asked.
		/// </summary>
		public static bool OpenDocumentWillUseValues(Book book) {
			var calc = new Calculator(book); calc.Prepare();
			return book.Sheets.Any(sheet => sheet.Cells.Any(pair => pair.Value.Text.StartsWith("=") && (calc.SpillAt(sheet, pair.Key) != null || ToOpenFormula(pair.Value.Text.Substring(1)) == null)));
		}
		/// <summary>
		/// Refuses books with merged cells, validates, and builds the XML. It then writes either
		/// one flat XML file or a package holding the mimetype, content.xml and a manifest, and
		/// returns the revision of the written bytes.
		/// </summary>
		public static string WriteOpenDocument(string path, Book book, bool flat, string expectedRevision = null, string backup = null) {
			if (book.Sheets.Any(page => page.Merges.Count > 0))
				throw new InvalidOperationException("Verbundene Zellen lassen sich als .foxysheet oder .xlsx speichern.");
			Validate(book); XElement document = MakeOdfDocument(book, flat);
			string revision = null;
			Atomic(path, temp => {
				if (flat) using (var stream = File.Create(temp)) using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize })) document.Save(writer);
				else using (var package = new OdsPackage(temp)) { package.AddMimeType(OdfMime); package.AddXml("content.xml", document);
					package.AddXml("META-INF/manifest.xml", new XElement(M + "manifest", new XAttribute(XNamespace.Xmlns + "manifest", M), new XAttribute(M + "version", "1.2"),
						new XElement(M + "file-entry", new XAttribute(M + "full-path", "/"), new XAttribute(M + "media-type", OdfMime), new XAttribute(M + "version", "1.2")),
						new XElement(M + "file-entry", new XAttribute(M + "full-path", "content.xml"), new XAttribute(M + "media-type", "text/xml"))));
					package.Complete(); }
				// Hashed after the package is complete, so the revision matches the file that
				// replaces path.
				revision = FileRevision(temp);
			}, expectedRevision: expectedRevision, backup: backup); return revision;
		}
		/// <summary>
		/// Shared XML loader for flat OpenDocument and 2003 XML files: DTDs are prohibited,
		/// documents are capped at 64,000,000 characters, and whitespace is kept.
		/// </summary>
		private static XElement LoadOdfXml(Stream stream) { using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 64000000L })) return XElement.Load(reader, LoadOptions.PreserveWhitespace); }
		/// <summary>
		/// Walks every table and row, tracking position with the repeat attributes. A cell with a
		/// value or formula is copied to every position it repeats over, with the formula moved by
		/// its offset; number-columns-repeated=3 gives three cells moved 0, 1 and 2 columns. A
		/// styled empty cell is kept only when it does not repeat, so a styled block stretching to
		/// the sheet edge adds nothing. Covered cells only advance the column.
		/// </summary>
		private static Book ReadOdfDocument(XElement document, XElement externalStyles) {
			XElement body = document.Element(O + "body"); XElement spreadsheet = body == null ? null : body.Element(O + "spreadsheet");
			if (spreadsheet == null) throw new InvalidDataException("This document is not an OpenDocument spreadsheet.");
			var styles = OdfStyles(document, externalStyles);
			var book = EmptyBook(); int total = 0;
			foreach (XElement table in spreadsheet.Elements(T + "table")) {
				if (book.Sheets.Count >= MaxSheets) throw new InvalidDataException("The workbook has more than 100 worksheets.");
				var sheet = new Sheet { Name = (string)table.Attribute(T + "name") };
				// long, because repeat counts of up to int.MaxValue are summed. Only positions
				// that receive content must fit the sheet.
				long row = 0;
				foreach (XElement xmlRow in OdfRows(table)) { CheckReadCancellation(); long rowRepeat = OdfRepeat(xmlRow, "number-rows-repeated"); long column = 0;
					foreach (XElement cellElement in xmlRow.Elements().Where(e => e.Name == T + "table-cell" || e.Name == T + "covered-table-cell")) {
						long repeat = OdfRepeat(cellElement, "number-columns-repeated");
						if (cellElement.Name != T + "covered-table-cell") {
							Cell style; if (!styles.TryGetValue((string)cellElement.Attribute(T + "style-name") ?? "", out style)) style = new Cell();
							string value = OdfCellValue(cellElement); string formula = FromOpenFormula((string)cellElement.Attribute(T + "formula"));
							if (formula != null || value.Length != 0) {
								if (row + rowRepeat > Book.Rows || column + repeat > Book.Columns) throw new InvalidDataException("OpenDocument data exceeds the sheet dimensions.");
								for (int r = 0; r < rowRepeat; r++) for (int c = 0; c < repeat; c++) {
									var imported = style.Copy(); imported.Text = formula == null ? value : Book.MoveFormula(formula, r, c);
									AddImported(sheet, Book.Key((int)row + r, (int)column + c), imported, ref total); } }
							else if (!style.Empty && row < Book.Rows && column < Book.Columns && rowRepeat == 1 && repeat == 1) AddImported(sheet, Book.Key((int)row, (int)column), style.Copy(), ref total);
						}
						column += repeat;
					} row += rowRepeat;
				} book.Sheets.Add(sheet);
			} Validate(book); return book;
		}
		/// <summary>
		/// Yields rows in document order, descending into row groups, header rows and row wrappers.
		/// Nesting of 100 or more levels is refused.
		/// </summary>
		private static IEnumerable<XElement> OdfRows(XElement table, int depth = 0) { if (depth >= MaxSheets) throw new InvalidDataException("OpenDocument row groups are too deeply nested.");
			// Include rows inside spreadsheet row groups and header-row wrappers, which are structural but not table cells.
			foreach (XElement element in table.Elements()) {
				if (element.Name == T + "table-row") yield return element;
				else if (element.Name == T + "table-row-group" || element.Name == T + "table-header-rows" || element.Name == T + "table-rows")
					foreach (var row in OdfRows(element, depth + 1)) yield return row;
			}
		}
		/// <summary>
		/// A missing attribute means 1. The value must be plain digits between 1 and int.MaxValue;
		/// signs, spaces and zero are refused.
		/// </summary>
		private static long OdfRepeat(XElement element, string name) { string value = (string)element.Attribute(T + name); long result;
			if (value == null) return 1;
			if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) || result < 1 || result > int.MaxValue) throw new InvalidDataException("Invalid OpenDocument repetition count.");
			return result; }
		/// <summary>
		/// Numeric types use office:value, and booleans accept true or 1. A 10-character date is
		/// kept as yyyy-MM-dd text, while a date with a time becomes literal text, and times are
		/// literal. Anything else takes office:string-value, or the paragraphs joined by newlines,
		/// as literal text.
		/// </summary>
		private static string OdfCellValue(XElement cell) {
			switch ((string)cell.Attribute(O + "value-type")) {
				case "float": case "percentage": case "currency": return (string)cell.Attribute(O + "value") ?? "";
				case "boolean": return (string)cell.Attribute(O + "boolean-value") == "true" || (string)cell.Attribute(O + "boolean-value") == "1" ? "TRUE" : "FALSE";
				case "date": { string value = (string)cell.Attribute(O + "date-value") ?? ""; return value.Length == 10 ? value : LiteralText(value); }
				case "time": return LiteralText((string)cell.Attribute(O + "time-value") ?? "");
				default: {
					string text = (string)cell.Attribute(O + "string-value");
					if (text != null) return LiteralText(text);
					return LiteralText(string.Join("\n", cell.Elements(P + "p").Select(OdfText)));
				}
			}
		}
		private static string OdfText(XElement paragraph) { var result = new StringBuilder(); ReadOdfText(paragraph, result); return result.ToString(); }
		/// <summary>
		/// Appends text, expanding text:s into its count of spaces, text:tab into a tab and
		/// text:line-break into a newline. Other elements, such as spans, are read for their text.
		/// The space count is checked against the remaining room before appending, so a huge c
		/// value cannot build a huge string. Depth is limited to 100 and length to MaxText.
		/// </summary>
		private static void ReadOdfText(XElement element, StringBuilder output, int depth = 0) {
			if (depth >= MaxSheets) throw new InvalidDataException("OpenDocument text is too deeply nested.");
			foreach (XNode node in element.Nodes()) { var text = node as XText; XElement child = node as XElement;
				if (text != null) output.Append(text.Value);
				else if (child != null) {
					if (child.Name == P + "s") { int count = (int?)child.Attribute(P + "c") ?? 1;
						if (count < 1 || count > MaxText - output.Length) throw new InvalidDataException("OpenDocument text is too long."); output.Append(' ', count); }
					else if (child.Name == P + "tab") output.Append('\t');
					else if (child.Name == P + "line-break") output.Append('\n');
					else ReadOdfText(child, output, depth + 1);
				}
				if (output.Length > MaxText) throw new InvalidDataException("OpenDocument text is too long."); }
		}
		/// <summary>
		/// Named styles come from styles.xml first and content.xml after, so a name defined in both
		/// ends up with content's version. A date style that starts with the day and uses only dots
		/// gives dd.MM.yyyy; other date styles give yyyy-MM-dd. A style with a number element gives
		/// 0, 0.00 or #,##0.00, or 0% or 0.00% for percentages. Any other data style gives the
		/// general format.
		/// </summary>
		private static Dictionary<string, Cell> OdfStyles(XElement document, XElement externalStyles) {
			var all = (externalStyles == null ? document.Descendants() : externalStyles.Descendants().Concat(document.Descendants())).Where(e => e.Attribute(S + "name") != null).ToList();
			var dataStyleFormats = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (XElement e in all.Where(e => e.Name.Namespace == N)) { XElement number = e.Element(N + "number");
				string format = e.Name == N + "date-style" ? e.Elements().FirstOrDefault() != null && e.Elements().First().Name == N + "day" && e.Elements(N + "text").All(t => t.Value == ".") ? "dd.MM.yyyy" : "yyyy-MM-dd" : "";
				if (number != null) { bool decimals = ((int?)number.Attribute(N + "decimal-places") ?? 0) > 0; format = e.Name == N + "percentage-style" ? (decimals ? "0.00%" : "0%") : decimals ? ((string)number.Attribute(N + "grouping") == "true" ? "#,##0.00" : "0.00") : "0"; }
				dataStyleFormats[(string)e.Attribute(S + "name")] = format; }
			var result = new Dictionary<string, Cell>(StringComparer.Ordinal);
			// Cell styles read alignment, borders (per side, or all sides from fo:border), wrap,
			// bold weight, italic or oblique style, underline and strike.
			foreach (XElement style in all.Where(e => e.Name == S + "style" && (string)e.Attribute(S + "family") == "table-cell")) {
				var cell = new Cell(); var text = style.Element(S + "text-properties"); var cellProperties = style.Element(S + "table-cell-properties"); var paragraph = style.Element(S + "paragraph-properties");
				cell.Horizontal = AlignmentCode(paragraph, F + "text-align", "left", "center", "right");
				cell.Vertical = AlignmentCode(cellProperties, S + "vertical-align", "top", "middle", "bottom");
				string[] sides = { "left", "top", "right", "bottom" }; for (int i = 0; i < sides.Length && cellProperties != null; i++) { string border = (string)cellProperties.Attribute(F + "border-" + sides[i]) ?? (string)cellProperties.Attribute(F + "border"); if (!string.IsNullOrEmpty(border) && border != "none") cell.Borders |= 1 << i; }
				cell.Wrap = cellProperties != null && (string)cellProperties.Attribute(F + "wrap-option") == "wrap";
				if (text != null) { cell.Bold = (string)text.Attribute(F + "font-weight") == "bold"; string fontStyle = (string)text.Attribute(F + "font-style"); cell.Italic = fontStyle == "italic" || fontStyle == "oblique"; cell.Underline = OdfTextDecoration(text, "text-underline-style"); cell.Strike = OdfTextDecoration(text, "text-line-through-style"); }
				// Only a hex background from 1 to 0xFFFFFF is taken. Black and non-hex values such
				// as transparent leave no fill, since Fill 0 means none.
				int color; if (cellProperties != null && int.TryParse(((string)cellProperties.Attribute(F + "background-color") ?? "").TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out color) && color > 0 && color <= 16777215) cell.Fill = color;
				string dataStyleFormat;
				if (dataStyleFormats.TryGetValue((string)style.Attribute(S + "data-style-name") ?? "", out dataStyleFormat)) cell.Format = dataStyleFormat;
				result[(string)style.Attribute(S + "name")] = cell;
			} return result; }
		private static bool OdfTextDecoration(XElement text, string property) { string value = (string)text.Attribute(S + property); return !string.IsNullOrEmpty(value) && value != "none"; }
		/// <summary>
		/// Builds content.xml or the flat document. Styles N1 to N7 are declared for every
		/// non-empty format so that cell styles can refer to them. Gaps are written compactly: with
		/// rows 0 and 4 populated, one empty row repeated 3 times fills the gap, and empty columns
		/// inside a row become one repeated cell. Spilling or untranslatable formulas are stored as
		/// values only, and a table with no rows gets one empty row.
		/// </summary>
		private static XElement MakeOdfDocument(Book book, bool flat) {
			var automatic = new XElement(O + "automatic-styles"); var styleNames = new Dictionary<Tuple<int, int, string, bool, int>, string>();
			XElement content = new XElement(O + (flat ? "document" : "document-content"), new XAttribute(XNamespace.Xmlns + "office", O), new XAttribute(XNamespace.Xmlns + "table", T), new XAttribute(XNamespace.Xmlns + "style", S), new XAttribute(XNamespace.Xmlns + "text", P), new XAttribute(XNamespace.Xmlns + "number", N), new XAttribute(XNamespace.Xmlns + "fo", F), new XAttribute(XNamespace.Xmlns + "of", OF), new XAttribute(O + "version", "1.2"));
			if (flat) content.SetAttributeValue(O + "mimetype", OdfMime);
			XElement spreadsheet = new XElement(O + "spreadsheet"); content.Add(automatic, new XElement(O + "body", spreadsheet));
			for (int i = 1; i < Formats.Length; i++) automatic.Add(OdfNumberStyle(i));
			var calculator = new Calculator(book);
			foreach (Sheet page in book.Sheets) {
				XElement table = new XElement(T + "table", new XAttribute(T + "name", page.Name)); int previousRow = -1;
				foreach (var row in page.Cells.Keys.Union(calculator.SpillKeys(page)).OrderBy(key => key).GroupBy(key => key / Book.Columns)) {
					int empty = row.Key - previousRow - 1; if (empty > 0) table.Add(new XElement(T + "table-row", empty == 1 ? null : new XAttribute(T + "number-rows-repeated", empty), new XElement(T + "table-cell"))); previousRow = row.Key;
					XElement rowXml = new XElement(T + "table-row"); int previousColumn = -1;
					foreach (int key in row) { int column = key % Book.Columns; empty = column - previousColumn - 1; if (empty > 0) rowXml.Add(new XElement(T + "table-cell", empty == 1 ? null : new XAttribute(T + "number-columns-repeated", empty))); previousColumn = column;
						Cell cell = page.Read(key); object value = calculator.Value(page, key); XElement xml = new XElement(T + "table-cell"); string style = OdfCellStyle(automatic, styleNames, cell, value); if (style != null) xml.SetAttributeValue(T + "style-name", style);
						if (cell.Text.StartsWith("=") && calculator.SpillAt(page, key) == null) { string formula = ToOpenFormula(cell.Text.Substring(1)); if (formula != null) xml.SetAttributeValue(T + "formula", formula); }
						SetOdfValue(xml, value); rowXml.Add(xml); }
					table.Add(rowXml);
				} if (!table.HasElements) table.Add(new XElement(T + "table-row", new XElement(T + "table-cell")));
				spreadsheet.Add(table);
			} return content;
		}
		/// <summary>
		/// Returns null for a cell with nothing to style. Otherwise it reuses or creates an
		/// automatic style named ce1, ce2 and so on, keyed by the same tuple as the XLSX writer. A
		/// date without a format gets yyyy-MM-dd, and data-style-name N plus the format index
		/// matches OdfNumberStyle.
		/// </summary>
		private static string OdfCellStyle(XElement styles, Dictionary<Tuple<int, int, string, bool, int>, string> names, Cell cell, object value) {
			string format = cell.Format.Length == 0 && value is DateTime ? "yyyy-MM-dd" : cell.Format;
			if (cell.TextStyle == 0 && cell.LayoutStyle == 0 && !cell.Wrap && cell.Fill == 0 && format.Length == 0) return null;
			var key = Tuple.Create(cell.TextStyle, cell.Fill, format, cell.Wrap, cell.LayoutStyle);
			string name; if (names.TryGetValue(key, out name)) return name;
			name = "ce" + (names.Count + 1); names.Add(key, name);
			var style = new XElement(S + "style", new XAttribute(S + "name", name), new XAttribute(S + "family", "table-cell"));
			if (format.Length > 0) style.SetAttributeValue(S + "data-style-name", "N" + Array.IndexOf(Formats, format));
			if (cell.Fill != 0 || cell.Wrap || cell.Vertical != 0 || cell.Borders != 0) style.Add(new XElement(S + "table-cell-properties",
				cell.Fill == 0 ? null : new XAttribute(F + "background-color", "#" + cell.Fill.ToString("X6")), cell.Wrap ? new XAttribute(F + "wrap-option", "wrap") : null,
				cell.Vertical == 0 ? null : new XAttribute(S + "vertical-align", new[] { "", "top", "middle", "bottom" }[cell.Vertical]),
				new[] { "left", "top", "right", "bottom" }.Select((side, i) => (cell.Borders & (1 << i)) == 0 ? null : new XAttribute(F + "border-" + side, "0.75pt solid #000000"))));
			if (cell.Horizontal != 0) style.Add(new XElement(S + "paragraph-properties", new XAttribute(F + "text-align", new[] { "", "left", "center", "right" }[cell.Horizontal])));
			if (cell.TextStyle != 0) style.Add(new XElement(S + "text-properties",
				cell.Bold ? new XAttribute(F + "font-weight", "bold") : null, cell.Italic ? new XAttribute(F + "font-style", "italic") : null,
				cell.Underline ? new XAttribute(S + "text-underline-style", "solid") : null,
				cell.Strike ? new XAttribute(S + "text-line-through-style", "solid") : null));
			styles.Add(style); return name;
		}
		/// <summary>
		/// Builds data style N&lt;index&gt;. The two date formats become day.month.year or
		/// year-month-day with long parts. Percentages become a percentage-style with a trailing %.
		/// Other formats become a number with 2 decimals when the format contains '.' and grouping
		/// when it contains ','. So 0.00% gives 2 decimals, no grouping and a %.
		/// </summary>
		private static XElement OdfNumberStyle(int index) {
			string format = Formats[index];
			XElement result = new XElement(N + (format == "yyyy-MM-dd" || format == "dd.MM.yyyy" ? "date-style" : format.EndsWith("%") ? "percentage-style" : "number-style"), new XAttribute(S + "name", "N" + index));
			if (format == "dd.MM.yyyy") result.Add(new XElement(N + "day", new XAttribute(N + "style", "long")), new XElement(N + "text", "."), new XElement(N + "month", new XAttribute(N + "style", "long")), new XElement(N + "text", "."), new XElement(N + "year", new XAttribute(N + "style", "long")));
			else if (format == "yyyy-MM-dd") result.Add(new XElement(N + "year", new XAttribute(N + "style", "long")), new XElement(N + "text", "-"), new XElement(N + "month", new XAttribute(N + "style", "long")), new XElement(N + "text", "-"), new XElement(N + "day", new XAttribute(N + "style", "long")));
			else { result.Add(new XElement(N + "number", new XAttribute(N + "min-integer-digits", 1), new XAttribute(N + "decimal-places", format.Contains(".") ? 2 : 0), new XAttribute(N + "grouping", format.Contains(",") ? "true" : "false"))); if (format.EndsWith("%")) result.Add(new XElement(N + "text", "%")); } return result;
		}
		/// <summary>
		/// Sets the typed value for numbers, dates and booleans; everything else, including errors,
		/// is typed string. A null value writes nothing. Numbers use the round-trip R format. The
		/// displayed text goes into one paragraph, where runs of spaces, tabs and line breaks
		/// become elements; plain spaces become, for example, "a  b" written as a, &lt;text:s
		/// text:c="2"/&gt;, b.
		/// </summary>
		private static void SetOdfValue(XElement element, object value) {
			if (value == null) return;
			if (value is double) { element.SetAttributeValue(O + "value-type", "float"); element.SetAttributeValue(O + "value", ((double)value).ToString("R", CultureInfo.InvariantCulture)); }
			else if (value is DateTime) { element.SetAttributeValue(O + "value-type", "date"); element.SetAttributeValue(O + "date-value", Calculator.ScalarText(value)); }
			else if (value is bool) { element.SetAttributeValue(O + "value-type", "boolean"); element.SetAttributeValue(O + "boolean-value", (bool)value ? "true" : "false"); }
			else element.SetAttributeValue(O + "value-type", "string");
			XElement paragraph = new XElement(P + "p"); string rendered = Calculator.ScalarText(value);
			// The capturing group keeps the separators in the split result, and \r\n is one token
			// that gives a single line break.
			foreach (string part in Regex.Split(rendered, @"( +|\r\n|\r|\n|\t)")) {
				if (part.Length == 0) continue;
				// Preserve intentionally indented text/leading spaces instead of collapsing them on round trip.
				if (part[0] == ' ') paragraph.Add(new XElement(P + "s", part.Length == 1 ? null : new XAttribute(P + "c", part.Length)));
				else if (part == "\t") paragraph.Add(new XElement(P + "tab"));
				else if (part[0] == '\r' || part[0] == '\n') paragraph.Add(new XElement(P + "line-break"));
				else paragraph.Add(new XText(part));
			}
			element.Add(paragraph);
		}
		/// <summary>
		/// Translates stored formula text to ODF. References get brackets and a leading dot, sheets
		/// are quoted with $, commas become semicolons and TRUE or FALSE become calls.
		/// SUM(A1:B2,Data!C3) becomes of:=SUM([.A1:.B2];[$'Data'.C3]). Returns null if any function
		/// is outside OdfFunctions or if [, ] or # appears.
		/// </summary>
		private static string ToOpenFormula(string formula) {
			bool supported = true; string result = ToOdfToken.Replace(formula, match => {
				if (match.Groups["unsupported"].Success || (match.Groups["function"].Success && !OdfFunctions.Contains(match.Value))) supported = false;
				if (match.Groups["comma"].Success) return ";"; if (match.Groups["logic"].Success) return match.Value.ToUpperInvariant() + "()";
				if (!match.Groups["address"].Success) return match.Value;
				string sheet = match.Groups["sheet"].Success ? "$" + OdfQuotedSheet(match.Groups["sheet"].Value) : "";
				return "[" + sheet + "." + match.Groups["address"].Value + (match.Groups["end"].Success ? ":" + sheet + "." + match.Groups["end"].Value : "") + "]"; }); return supported ? "of:=" + result : null; }
		/// <summary>
		/// Accepts a formula only if '=' appears within its first 17 characters, as after a
		/// namespace prefix like of:, and strips everything up to it. of:=SUM([.A1:.B2];[$Data.C3])
		/// becomes =SUM(A1:B2,'Data'!C3). Unknown functions and stray brackets or # give null.
		/// </summary>
		private static string FromOpenFormula(string formula) {
			if (string.IsNullOrEmpty(formula)) return null; int equality = formula.IndexOf('='); if (equality < 0 || equality > 16) return null;
			bool supported = true; string result = FromOdfToken.Replace(formula.Substring(equality + 1), match => {
				if (match.Groups["unsupported"].Success || (match.Groups["function"].Success && !OdfFunctions.Contains(match.Value))) supported = false;
				if (match.Groups["semicolon"].Success) return ","; if (!match.Groups["address"].Success) return match.Value;
				var sheet = match.Groups["sheet"]; var last = match.Groups["lastSheet"];
				// If a range's end names a sheet, its start must name the same sheet, because the
				// result is written as a single sheet-qualified range.
				if (last.Success && (!sheet.Success || !string.Equals(last.Value, sheet.Value, StringComparison.OrdinalIgnoreCase))) supported = false;
				return (sheet.Success ? OdfQuotedSheet(sheet.Value) + "!" : "") + match.Groups["address"].Value + (match.Groups["end"].Success ? ":" + match.Groups["end"].Value : ""); }); return supported ? "=" + result : null; }
		/// <summary>
		/// A name that is already quoted is kept. Otherwise apostrophes are doubled and the name is
		/// wrapped, so Q'1 becomes 'Q''1'.
		/// </summary>
		private static string OdfQuotedSheet(string sheet) { return sheet.StartsWith("'") ? sheet : "'" + sheet.Replace("'", "''") + "'"; }
		/// <summary>
		/// Reads each Worksheet's Table, Row and Cell elements, where Index attributes set
		/// positions and MergeAcross skips covered columns. Data of type Number keeps its text,
		/// Boolean gives TRUE or FALSE, DateTime goes through ImportedValue, and everything else
		/// becomes literal text.
		/// </summary>
		public static Book ReadSpreadsheetXml(string path) {
			if (new FileInfo(path).Length > 64000000L) throw new InvalidDataException("This XML spreadsheet is too large.");
			XElement document; using (var stream = File.OpenRead(path)) document = LoadOdfXml(stream); XNamespace ns = SpreadsheetXml;
			if (document.Name != ns + "Workbook") throw new InvalidDataException("Expected an Excel 2003 XML spreadsheet.");
			var book = EmptyBook(); int total = 0;
			foreach (XElement xmlSheet in document.Elements(ns + "Worksheet")) {
				if (book.Sheets.Count >= MaxSheets) throw new InvalidDataException("This workbook has more than 100 worksheets.");
					var sheet = new Sheet { Name = (string)xmlSheet.Attribute(ns + "Name") }; XElement table = xmlSheet.Element(ns + "Table");
				if (table != null) {
					long row = 0;
					foreach (XElement xmlRow in table.Elements(ns + "Row")) { CheckReadCancellation(); row = XmlIndex(xmlRow, row); long column = 0;
						foreach (XElement cell in xmlRow.Elements(ns + "Cell")) {
							column = XmlIndex(cell, column); XElement data = cell.Element(ns + "Data");
							if (data != null && data.Value.Length > 0) { if (row >= Book.Rows || column >= Book.Columns) throw new InvalidDataException("XML data exceeds the sheet dimensions.");
								string type = (string)data.Attribute(ns + "Type"); string value = data.Value;
								// Date text that does not parse is kept as literal text.
								if (type == "DateTime") { DateTime parsed; value = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? ImportedValue(parsed) : LiteralText(value); }
									else if (type == "Boolean") value = value == "1" || value == "true" ? "TRUE" : "FALSE";
									else value = type == "Number" ? value : LiteralText(value);
								AddImported(sheet, Book.Key((int)row, (int)column), new Cell { Text = value }, ref total); }
							// A merged cell spans MergeAcross extra columns, so the next cell
							// starts after them.
							column += 1 + ((uint?)cell.Attribute(ns + "MergeAcross") ?? 0); }
						row++; } }
				book.Sheets.Add(sheet);
			} Validate(book); return book;
		}
		/// <summary>
		/// Index is 1-based and absolute; without it, the element takes current, the next free
		/// position. Index="10" gives 9. Moving back before current is refused.
		/// </summary>
		private static long XmlIndex(XElement element, long current) {
			long next = ((uint?)element.Attribute(SpreadsheetXml + "Index") ?? current + 1) - 1;
			if (next < current) throw new InvalidDataException("Invalid Excel XML row or cell index."); return next;
		}
		/// <summary>
		/// Writes calculated values only, with no formulas and no cell formats apart from one Date
		/// style. Rows and cells carry explicit 1-based Index attributes, so gaps need no filler.
		/// Null values are skipped and rows left empty are omitted. The processing instruction
		/// marks the file for spreadsheet applications.
		/// </summary>
		public static void WriteSpreadsheetXml(string path, Book book) {
			Validate(book); XNamespace ns = SpreadsheetXml;
			XElement content = new XElement(ns + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ns),
				new XElement(ns + "Styles", new XElement(ns + "Style", new XAttribute(ns + "ID", "Date"), new XElement(ns + "NumberFormat", new XAttribute(ns + "Format", "yyyy-mm-dd")))));
			var calculator = new Calculator(book);
			foreach (Sheet page in book.Sheets) {
				XElement table = new XElement(ns + "Table");
				foreach (var row in page.Cells.Keys.Union(calculator.SpillKeys(page)).OrderBy(key => key).GroupBy(key => key / Book.Columns)) {
					XElement xmlRow = new XElement(ns + "Row", new XAttribute(ns + "Index", row.Key + 1));
					foreach (int key in row) { object value = calculator.Value(page, key); if (value == null) continue;
						XElement cell = new XElement(ns + "Cell", new XAttribute(ns + "Index", key % Book.Columns + 1));
						string type = "String"; string output = Calculator.ScalarText(value);
						// Dates are written as ISO date and time with milliseconds and use the
						// Date style.
						if (value is DateTime) { type = "DateTime"; output = ((DateTime)value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture); cell.SetAttributeValue(ns + "StyleID", "Date"); }
						else if (value is bool) { type = "Boolean"; output = (bool)value ? "1" : "0"; }
						else if (value is double) { type = "Number"; output = ((double)value).ToString("R", CultureInfo.InvariantCulture); }
						cell.Add(new XElement(ns + "Data", new XAttribute(ns + "Type", type), output)); xmlRow.Add(cell); }
					if (xmlRow.HasElements) table.Add(xmlRow); }
				content.Add(new XElement(ns + "Worksheet", new XAttribute(ns + "Name", page.Name), table)); }
			Atomic(path, temp => {
				using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize }))
					new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""), content).Save(writer);
			}, null, null);
		}
		internal static string TryUpdateXlsx(string path, Book edited, string expectedRevision, string backup) {
			// Patches changed cells in place; returns null when the caller has to rewrite the whole file.
			Validate(edited); string currentRevision; Book baseline = ReadXlsx(path, out currentRevision); var calc = new Calculator(edited);
			// The file is read fresh, which gives both the baseline to compare against and the
			// file's current hash. If that hash is not expectedRevision, the file changed on disk
			// and the save stops.
			if (currentRevision != expectedRevision) throw new IOException(
				"Die Datei wurde außerhalb von wellavel geändert. Speichere unter einem neuen Namen.");
			// Added, removed, renamed or reordered sheets cannot be patched, so the caller
			// rewrites.
			if (!baseline.Sheets.Select(page => page.Name).SequenceEqual(edited.Sheets.Select(page => page.Name))) return null;
			var changes = new List<List<int>>();
			for (int i = 0; i < edited.Sheets.Count; i++) {
				Sheet original = baseline.Sheets[i], updated = edited.Sheets[i];
				if (!original.Merges.SequenceEqual(updated.Merges)) return null;
				var changedKeys = new List<int>();
				// The union of both key sets, so cleared cells are compared as well as added ones.
				foreach (int key in updated.Cells.Keys.Union(original.Cells.Keys)) {
					Cell before = original.Read(key), after = updated.Read(key); if (before.Same(after)) continue;
					// Only text and TextStyle changes can be patched. Any other formatting change
					// needs a full rewrite. A date without a format reads back as yyyy-MM-dd, the
					// format WriteXlsx gives it, so that difference is no change.
					if (before.LayoutStyle != after.LayoutStyle || before.Fill != after.Fill || before.Wrap != after.Wrap || before.Format != after.Format && !(before.Format == "yyyy-MM-dd" && after.Format.Length == 0 && calc.Value(updated, key) is DateTime)) return null;
					changedKeys.Add(key); }
				changedKeys.Sort(); changes.Add(changedKeys); }
			// Nothing changed: the file is left untouched and its current revision is returned.
			if (changes.All(list => list.Count == 0)) return currentRevision;
			string result = null;
			try { Atomic(path, temp => {
				// The temporary name does not exist yet, so the copy creates it. The hash is
				// checked again on the copy, which covers any change between the first read and
				// the copy.
				File.Copy(path, temp); if (FileRevision(temp) != expectedRevision) throw new IOException(
					"Die Datei wurde außerhalb von wellavel geändert. Speichere unter einem neuen Namen.");
				using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Update)) {
					// Preserve native signatures by skipping patching entirely and having the caller rewrite.
					if (zip.Entries.Any(entry => entry.FullName.StartsWith("_xmlsignatures/", StringComparison.OrdinalIgnoreCase))) throw new UnsupportedXlsxPatch();
				XElement workbook = Get(zip, "xl/workbook.xml");
				var rels = Get(zip, "xl/_rels/workbook.xml.rels").Elements(Relations + "Relationship").Where(element => (string)element.Attribute("TargetMode") != "External")
					.ToDictionary(element => (string)element.Attribute("Id"), element => (string)element.Attribute("Target"));
				// Sheets are paired with changes by position. This matches because ReadXlsx built
				// baseline from this same sheets element, in order.
				var xmlSheets = workbook.Element(Main + "sheets").Elements(Main + "sheet").ToArray();
				var fonts = new XlsxFontUpdates(zip);
				// A calc chain lists formula cells, so patches that add or remove formulas are
				// refused when the workbook has one.
				bool hasCalcChain = zip.GetEntry("xl/calcChain.xml") != null;
				for (int i = 0; i < xmlSheets.Length; i++) {
					if (changes[i].Count == 0) continue;
					string target = rels[(string)xmlSheets[i].Attribute(Office + "id")];
					var resolved = new Uri(new Uri("http://cellwork.invalid/xl/workbook.xml"), target);
					if (resolved.Host != "cellwork.invalid") throw new UnsupportedXlsxPatch();
					string partName = Uri.UnescapeDataString(resolved.AbsolutePath.TrimStart('/')); XElement worksheet = Get(zip, partName);
					PatchWorksheet(worksheet, baseline.Sheets[i], edited.Sheets[i], changes[i], calc, hasCalcChain, fonts);
					ReplacePart(zip, partName, worksheet);
				}
				fonts.Write();
				// fullCalcOnLoad makes the opening application recalculate, since cached values of
				// unchanged formulas may now be stale. A new calcPr is inserted before the first
				// element that must follow it, keeping the workbook's element order valid.
				var calcPr = workbook.Element(Main + "calcPr");
				if (calcPr == null) {
					calcPr = new XElement(Main + "calcPr");
					XElement sibling = workbook.Elements().FirstOrDefault(element => element.Name.Namespace == Main
						&& new[] { "oleSize", "customWorkbookViews", "pivotCaches", "smartTagPr", "smartTagTypes", "webPublishing", "fileRecoveryPr", "webPublishObjects", "extLst" }.Contains(element.Name.LocalName));
					if (sibling != null) sibling.AddBeforeSelf(calcPr); else workbook.Add(calcPr);
				}
				calcPr.SetAttributeValue("fullCalcOnLoad", 1);
				ReplacePart(zip, "xl/workbook.xml", workbook);
			}
			result = FileRevision(temp); }, expectedRevision: expectedRevision, backup: backup);
			} catch (UnsupportedXlsxPatch) { return null; }
			return result;
		}
		/// <summary>
		/// A part is rewritten by deleting its entry and creating a new entry with the same name,
		/// so the part must already exist.
		/// </summary>
		private static void ReplacePart(ZipArchive zip, string path, XElement document) {
			zip.GetEntry(path).Delete();
			Put(zip, path, document);
		}
		/// <summary>
		/// Applies the changed keys to one worksheet's XML in place. Rows are indexed by number and
		/// rebuilt in order; in each changed row, existing cells are kept in column order and new
		/// cells are inserted among them. Cases the patch cannot keep consistent throw
		/// UnsupportedXlsxPatch: protected sheets, missing or duplicate row numbers, covered merge
		/// cells, array or shared formulas, and date values that need a new format. The dimension
		/// then grows to cover the changes.
		/// </summary>
		private static void PatchWorksheet(XElement worksheet, Sheet baseline, Sheet edited, List<int> changes, Calculator calc, bool hasCalcChain, XlsxFontUpdates fontUpdates) {
			// Protected sheets are left to a full rewrite.
			if (worksheet.Element(Main + "sheetProtection") != null) throw new UnsupportedXlsxPatch();
			XElement data = worksheet.Element(Main + "sheetData");
			var rows = new SortedDictionary<int, XElement>();
			foreach (XElement row in data.Elements(Main + "row")) {
				int? rowNumber = (int?)row.Attribute("r");
				if (!rowNumber.HasValue || rows.ContainsKey(rowNumber.Value)) throw new UnsupportedXlsxPatch();
				rows.Add(rowNumber.Value, row); }
			string[][] merges = worksheet.Descendants(Main + "mergeCell").Select(node => (string)node.Attribute("ref")).Where(reference => reference != null).Select(reference => reference.Split(':')).ToArray();
			// Changes are grouped by 1-based row number, as stored in the r attribute.
			foreach (var rowGroup in changes.GroupBy(key => key / Book.Columns + 1)) {
				XElement row; bool existed = rows.TryGetValue(rowGroup.Key, out row);
				if (!existed) row = new XElement(Main + "row", new XAttribute("r", rowGroup.Key));
				var cells = row.Elements(Main + "c").ToDictionary(element => (string)element.Attribute("r"), StringComparer.OrdinalIgnoreCase);
				var ordered = new SortedDictionary<int, XElement>();
				foreach (var pair in cells) {
					// Every existing cell must have a valid address in this row.
					int key; if (!Book.TryAddress(pair.Key, out key) || key / Book.Columns + 1 != rowGroup.Key) throw new UnsupportedXlsxPatch();
					ordered.Add(key, pair.Value); }
				// The top-left cell of a merge may be edited; any other covered cell stops the
				// patch. With B2:C3 merged, B2 may change but C2 may not.
				foreach (int key in rowGroup) { foreach (string[] merge in merges) { int first, last; if (merge.Length == 2 && Book.TryAddress(merge[0], out first) && Book.TryAddress(merge[1], out last) && key != first && key / Book.Columns >= first / Book.Columns && key / Book.Columns <= last / Book.Columns && key % Book.Columns >= first % Book.Columns && key % Book.Columns <= last % Book.Columns) throw new UnsupportedXlsxPatch(); }
					string after = edited.Read(key).Text, before = baseline.Read(key).Text;
					XElement cell; if (!ordered.TryGetValue(key, out cell)) { cell = new XElement(Main + "c", new XAttribute("r", Book.Address(key))); ordered.Add(key, cell); }
					// Preserve/merge native styles semantically instead of overlaying editor overrides on existing cell xf records.
					// The style is updated before the text comparison, so a change of bold or
					// italic alone is still written.
					if (baseline.Read(key).TextStyle != edited.Read(key).TextStyle) fontUpdates.Apply(cell, edited.Read(key).TextStyle);
					if (before == after) continue;
					var formula = cell.Element(Main + "f"); string formulaType = formula == null ? null : (string)formula.Attribute("t");
					// Never duplicate or recompute across a CSE/dynamic-array workbook through cell-level patching.
					if (cell.Attribute("cm") != null || cell.Attribute("vm") != null || ((formulaType != null && formulaType != "normal") || calc.IsSpillChild(edited, key))) throw new UnsupportedXlsxPatch();
					bool isFormula = after.StartsWith("=");
					// Formula/non-formula changes need calcChain synchronization, which the fast patch intentionally skips.
					if (hasCalcChain && (isFormula || before.StartsWith("="))) throw new UnsupportedXlsxPatch();
					string exported = isFormula ? ExportFormula(after.Substring(1)) : "";
					if (isFormula && (DynamicFunction.IsMatch(exported) || calc.SpillAt(edited, key) != null)) throw new UnsupportedXlsxPatch();
					// A cleared cell gets no value, leaving only its element and its style.
					object value = after.Length == 0 ? null : calc.Value(edited, key);
					// A date without a number format is written as its serial number, which needs the
					// cell's existing style to show yyyy-MM-dd, as WriteXlsx gives it.
					if (value is DateTime && edited.Read(key).Format.Length == 0 && baseline.Read(key).Format != "yyyy-MM-dd") throw new UnsupportedXlsxPatch();
					// The new formula and value are built on a scratch element by WriteValue and
					// then moved over. The t attribute is copied, or removed when WriteValue set
					// none, and the old f, v and is children are replaced at the front while other
					// children stay.
					XElement replacement = new XElement(Main + "c");
					if (isFormula) replacement.Add(new XElement(Main + "f", exported));
					WriteValue(replacement, value, isFormula);
					cell.SetAttributeValue("t", (string)replacement.Attribute("t"));
					// Preserve xlsx row/cell metadata when existing; only the formula and value are changed.
					cell.Elements().Where(e => e.Name == Main + "f" || e.Name == Main + "v" || e.Name == Main + "is").Remove();
					cell.AddFirst(replacement.Elements());
				}
				// Cells are rewritten in column order. spans is removed because it may no longer
				// describe the row.
				row.Elements(Main + "c").Remove(); row.AddFirst(ordered.Values); row.SetAttributeValue("spans", null);
				if (!existed) rows.Add(rowGroup.Key, row);
			}
			// Rows are rewritten in ascending order, with new rows placed among them.
			data.Elements(Main + "row").Remove(); data.AddFirst(rows.Values);
			// The dimension widens to the bounding box of its old corners and every changed key,
			// so A1:C10 with a change at E12 becomes A1:E12. A one-cell ref such as A1 works too,
			// because the first and last parts are then the same.
			XElement dimension = worksheet.Element(Main + "dimension");
			if (dimension != null) { string[] parts = ((string)dimension.Attribute("ref") ?? "").Split(':'); int old, oldEnd;
				if (Book.TryAddress(parts[0], out old) && Book.TryAddress(parts[parts.Length - 1], out oldEnd)) {
					int[] bounds = changes.Concat(new[] { old, oldEnd }).ToArray();
					dimension.SetAttributeValue("ref", Book.Address(Book.Key(bounds.Min(key => key / Book.Columns), bounds.Min(key => key % Book.Columns))) + ":" +
						Book.Address(Book.Key(bounds.Max(key => key / Book.Columns), bounds.Max(key => key % Book.Columns)))); } }
		}
	}
}
