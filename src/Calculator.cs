/*
 * Evaluates spreadsheet formulas for the sheets of one Book. A nested Parser turns formula text
 * into closures that run lazily, named functions go through Function to static helpers, and
 * Resolve caches each cell's value, reports cycles and records which formulas read which cells and
 * rectangles. Prepare first evaluates formulas that may spill, so their spill regions exist before
 * other cells are read. Refresh later compares recorded cell texts with the sheets and either
 * drops only the dependent cached values or rebuilds everything. Values are double, string, bool,
 * DateTime, FormulaError, null for a blank and FormulaArray for arrays; an error travels either as
 * a returned FormulaError or as a thrown one, and Checked and Captured convert between the two
 * forms.
 */
namespace wellavel {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.Text.RegularExpressions;

  /// <summary>
  /// Helpers that implement functions are static and take their arguments as deferred closures. The
  /// instance part holds the caches, spill map and dependency records for the Book passed to the
  /// constructor.
  /// </summary>
  public sealed class Calculator {
    /// <summary>
    /// Readable list of supported names grouped by topic. The switch in Function, not this text,
    /// decides which names evaluate, so a function added there should also be listed here to keep
    /// the two in step.
    /// </summary>
    internal const string FunctionCatalog = "Math and counting: ABS, AVERAGE, CEILING, COUNT, COUNTA, COUNTBLANK, FLOOR, INT, MAX, MEDIAN, MIN, MOD, PI, POWER, PRODUCT, ROUND, ROUNDDOWN, ROUNDUP, SIGN, SQRT, SUBTOTAL, SUM, SUMPRODUCT, TRUNC.\n" +
      "Conditions and logic: AND, AVERAGEIF, AVERAGEIFS, CHOOSE, COUNTIF, COUNTIFS, FALSE, IF, IFERROR, IFNA, IFS, ISBLANK, ISERROR, ISLOGICAL, ISNA, ISNUMBER, ISTEXT, LET, MAXIFS, MINIFS, NA, NOT, OR, SUMIF, SUMIFS, SWITCH, TRUE, XOR.\n" +
      "Lookups: HLOOKUP, INDEX, MATCH, VLOOKUP, XLOOKUP, XMATCH.\n" +
      "Text: CLEAN, CONCAT, CONCATENATE, FIND, LEFT, LEN, LOWER, MID, RIGHT, SEARCH, SUBSTITUTE, TEXT, TEXTAFTER, TEXTBEFORE, TEXTJOIN, TEXTSPLIT, TRIM, UPPER, VALUE.\n" +
      "Dates: DATE, DATEDIF, DATEVALUE, DAY, DAYS, EDATE, EOMONTH, MONTH, NETWORKDAYS, TODAY, WEEKDAY, WORKDAY, YEAR.\n" +
      "Arrays: CHOOSECOLS, CHOOSEROWS, DROP, FILTER, HSTACK, SEQUENCE, SORT, SORTBY, TAKE, TRANSPOSE, UNIQUE, VSTACK.\n" +
      "Statistics and finance: CORREL, FV, LARGE, NPV, PERCENTILE, PERCENTILE.INC, PMT, PV, RANK, RANK.EQ, SMALL, STDEV, STDEV.P, STDEV.S, VAR, VAR.P, VAR.S, XIRR.";
    /// <summary>
    /// Matches a formula whose outermost call is SUBTOTAL, such as "= subtotal (9,A1:A3)", in any
    /// letter case; "=1+SUBTOTAL(9,A1:A3)" does not match. Range.VisibleValues uses it to leave
    /// such cells out, so one subtotal does not count another.
    /// </summary>
    private static readonly Regex SubtotalFormula = new Regex(@"^\s*=\s*SUBTOTAL\s*\(", RegexOptions.IgnoreCase);

    /// <summary>
    /// CORREL: Pearson correlation of two equally sized arrays, using only positions where both
    /// entries are numbers or dates. Each series is divided by its largest absolute value before
    /// the sums are formed. This keeps the squares from overflowing and leaves the coefficient
    /// unchanged, because correlation ignores scale.
    /// </summary>
    private static object Correlation(List<Func<object>> args) {
      Arity(args, 2, 2);
      object[] xs = Flatten(Arg(args, 0)).ToArray(), ys = Flatten(Arg(args, 1)).ToArray();
      // Sizes are compared before text and blanks are dropped. A range of three cells against one
      // of four is therefore #N/A, even if only two pairs are numeric.
      if (xs.Length != ys.Length) return Error("#N/A");
      // Checked runs on every element of both inputs, so an error anywhere, even beside a text
      // cell, ends the call with that error.
      var pairs = xs.Zip(ys, (a, b) => Tuple.Create(Checked(a), Checked(b)))
        .Where(pair => IsNumber(pair.Item1) && IsNumber(pair.Item2))
        .Select(pair => Tuple.Create(Number(pair.Item1), Number(pair.Item2))).ToList();
      // Fewer than two usable pairs leaves no variance to divide by.
      if (pairs.Count < 2) return Error("#DIV/0!");
      var sx = pairs.Max(p => Math.Abs(p.Item1));
      var sy = pairs.Max(p => Math.Abs(p.Item2));
      // A zero maximum means every value in that series is 0: a constant series with no spread.
      if (sx == 0 || sy == 0) return Error("#DIV/0!");
      // Means are taken of the scaled values, so the deviations below are in the same units.
      // Example: x = 1, 2, 3 scales by 3 to 1/3, 2/3, 1 with mean 2/3. y = 2, 4, 6 scales by 6 to
      // the same numbers, so the result is exactly 1.
      var mx = pairs.Average(p => p.Item1 / sx);
      var my = pairs.Average(p => p.Item2 / sy);
      // sumXX gathers the squared x deviations, sumYY the squared y deviations, and sumXY the
      // cross products.
      double sumXX = 0, sumXY = 0, sumYY = 0;
      foreach (var pair in pairs) {
        var a = pair.Item1 / sx - mx;
        var b = pair.Item2 / sy - my;
        sumXX += a * a;
        sumYY += b * b;
        sumXY += a * b;
      }
      // A constant series still has zero spread after scaling and gives #DIV/0!. The clamp keeps
      // rounding from returning values such as 1.0000000000000002.
      return sumXX == 0 || sumYY == 0 ? Error("#DIV/0!") : Math.Max(-1, Math.Min(1, sumXY / (Math.Sqrt(sumXX) * Math.Sqrt(sumYY))));
    }

    /// <summary>
    /// TEXT: formats a value with either a date pattern or a numeric pattern, cell by cell when
    /// either argument is an array. Formats outside those two shapes give #VALUE!.
    /// </summary>
    private static object FormatAsText(List<Func<object>> args) {
      Arity(args, 2, 2);
      return Broadcast(Materialize(Arg(args, 0)), Materialize(Arg(args, 1)), (value, option) => {
        string format = Text(option);
        // An empty format yields empty text without looking at the value, so even text input
        // passes.
        if (format.Length == 0) return "";
        if (format.Length > 128) return Error("#VALUE!");
        // j and t are accepted as year and day letters. "tt.mm.jjjj" becomes "dd.mm.yyyy" in
        // pattern, while normalized keeps the original letters for the culture choice below.
        string normalized = format.ToLowerInvariant(), pattern = normalized.Replace('j', 'y').Replace('t', 'd');
        // Date patterns are runs of y (2 to 4), m (1 to 4) or d (1 to 4), joined by '.', '/',
        // space or '-', such as "yyyy-mm-dd" or "d.m.yy". Anything else, including a lone "y",
        // falls through to the numeric check.
        if (System.Text.RegularExpressions.Regex.IsMatch(pattern, @"^(?:y{2,4}|m{1,4}|d{1,4})(?:[./ -](?:y{2,4}|m{1,4}|d{1,4}))*$")) {
          var day = DateValue(value);
          // A doubled j or t selects the de-DE culture, so month names from "mmm" or "mmmm" come
          // out in German. Otherwise the invariant culture is used.
          var provider = normalized.Contains("jj") || normalized.Contains("tt") ? System.Globalization.CultureInfo.GetCultureInfo("de-DE") : Culture;
          // m becomes M because lowercase m means minutes in .NET format strings.
          // A lone d or M would be a standard .NET pattern; % makes it the custom day or month.
          return day.ToString((pattern.Length == 1 ? "%" : "") + pattern.Replace('m', 'M'), provider);
        }
        // Numeric formats start with 0 or # and contain only 0, #, comma and period, with an
        // optional trailing %. "0.00" turns 3.14159 into "3.14". "0%" turns 0.25 into "25%",
        // because the .NET % specifier multiplies by 100.
        if (!System.Text.RegularExpressions.Regex.IsMatch(format, @"^[0#][0#,.]*(?:%)?$")) return Error("#VALUE!");
        // Number throws #VALUE! for text, so TEXT("abc","0") fails, while a blank formats as 0.
        return Number(value).ToString(format, Culture);
      });
    }

    /// <summary>
    /// XIRR: finds the annual rate x at which the cash flows, discounted by (1+x) raised to
    /// days/365 since the first date, sum to zero. It searches over r = ln(1+x), so each discount
    /// factor is exp(-r·years). Newton steps from the guess are tried first, then bisection around
    /// the guess.
    /// </summary>
    private static object IrregularReturn(List<Func<object>> args) {
      Arity(args, 2, 3);
      var flows = Flatten(Arg(args, 0)).Select(Number).ToArray(); var dates = Flatten(Arg(args, 1)).Select(DateValue).ToArray();
      double guess = Number(Arg(args, 2, 0.1));
      // Each of these gives #NUM!: mismatched lengths, fewer than two flows, no positive or no
      // negative flow, a guess of -1 or below, a date before the first, or every date equal.
      if (flows.Length != dates.Length || flows.Length < 2 || !flows.Any(n => n > 0) || !flows.Any(n => n < 0) || guess <= -1 || dates.Any(date => date < dates[0]) || dates.All(date => date == dates[0])) return Error("#NUM!");
      // Dividing the flows by the largest absolute flow keeps terms near 1. It does not move the
      // root, since the residual only scales by a positive constant.
      var scale = flows.Max(value => Math.Abs(value));
      // Years are day differences over 365 from the first date, so a flow 730 days later has years
      // 2.
      var years = dates.Select(date => (date - dates[0]).TotalDays / 365).ToArray();
      for (int i = 0; i < flows.Length; i++) flows[i] /= scale;
      // A guess of 0.1 starts at r = ln(1.1), about 0.0953. Newton moves bestRate, so fallbackRate
      // keeps that start as the centre for bisection.
      double bestRate = Math.Log(1 + guess), fallbackRate = bestRate;
      // Zero flows contribute nothing, so only years with a nonzero flow decide first and last,
      // which the anchor uses.
      var populatedYears = years.Where((year, index) => flows[index] != 0).ToArray();
      var first = populatedYears.Min(); var last = populatedYears.Max();
      // If every nonzero flow falls on one date, the sum has the same sign at every rate and has
      // no root.
      if (first == last) return Error("#NUM!");
      Func<double, Tuple<double, double, double>> residual = rate => {
        // Subtracting anchor multiplies every term by the same positive factor, so the sign of
        // total and the root stay unchanged. With a positive rate the anchor is -rate·first,
        // making each exponent -rate·(years-first), at most 0. With a negative rate it is
        // -rate·last, making each exponent |rate|·(years-last), also at most 0, so no term
        // overflows.
        double anchor = -rate * (rate < 0 ? last : first), total = 0, derivative = 0, magnitude = 0;
        for (int i = 0; i < flows.Length; i++) {
          if (flows[i] == 0) continue;
          double term = flows[i] * Math.Exp(-rate * years[i] - anchor);
          // derivative sums -term·years, the slope Newton divides by. magnitude sums |term| and
          // sets the scale for the convergence test.
          total += term; derivative -= term * years[i]; magnitude += Math.Abs(term);
        }
        return Tuple.Create(total, derivative, magnitude);
      };
      for (int iteration = 0; iteration < 50; iteration++) {
        var value = residual(bestRate);
        // Converged when the net sum is within 1e-12 of the summed term sizes, a relative test.
        if (Math.Abs(value.Item1) <= 1e-12 * value.Item3) return Finite(Math.Exp(bestRate) - 1);
        // A zero slope would divide by zero, so Newton stops and bisection takes over.
        if (value.Item2 == 0) break;
        double next = bestRate - value.Item1 / value.Item2;
        // Newton stops on NaN, on a step outside |r| ≤ 36 (rates from e^-36 - 1 to e^36 - 1), or
        // when the step no longer moves r.
        if (double.IsNaN(next) || next < -36 || next > 36 || next == bestRate) break;
        bestRate = next;
      }
      // Bisection tries radii 0.25, 0.5 and so on up to 64 around the starting log-rate, clipped
      // to [-36, 36]. It uses the first interval whose ends give residuals of opposite sign.
      for (double radius = 0.25; radius <= 64; radius *= 2) {
        double low = Math.Max(-36, fallbackRate - radius), high = Math.Min(36, fallbackRate + radius);
        // Clipping can leave no interval when the guess lies far outside the bounds; such a radius
        // is skipped.
        if (low >= high) continue;
        double lowValue = residual(low).Item1, highValue = residual(high).Item1;
        if (Math.Sign(lowValue) == Math.Sign(highValue)) continue;
        for (int iteration = 0; iteration < 100; iteration++) {
          double middle = (low + high) / 2;
          var value = residual(middle);
          if (Math.Abs(value.Item1) <= 1e-12 * value.Item3) return Finite(Math.Exp(middle) - 1);
          // The half whose ends still differ in sign keeps the root. lowValue is updated so later
          // comparisons use the new low end.
          if (Math.Sign(lowValue) == Math.Sign(value.Item1)) { low = middle; lowValue = value.Item1; } else high = middle;
        }
        // Only the first bracketing interval is bisected; if 100 halvings miss the tolerance, the
        // result is #NUM!.
        break;
      }
      return Error("#NUM!");
    }

    /// <summary>
    /// SUBTOTAL: applies function code 1 to 11 over the visible numeric cells of one or more
    /// references. Codes 101 to 111 are mapped onto 1 to 11. They behave the same here, because
    /// VisibleValues skips filtered rows for every code.
    /// </summary>
    private static object Subtotal(List<Func<object>> args) {
      Arity(args, 2, 255);
      int function = Integer(Arg(args, 0)); if (function >= 101 && function <= 111) function -= 100;
      var values = new List<double>(); int nonblank = 0;
      for (int i = 1; i < args.Count; i++) {
        // A single-cell reference arrives as the Read delegate of a Reference, so the delegate's
        // Target gives access to AsRange. Other arguments must evaluate to a Range; anything else,
        // such as a literal number, throws #VALUE!.
        var reference = args[i] == null ? null : args[i].Target as Reference;
        var range = reference != null && reference.AsRange != null ? reference.AsRange() : Arg(args, i) as Range;
        if (range == null) throw Error("#VALUE!");
        // Filtered rows and nested SUBTOTAL formulas are excluded.
        foreach (var value in range.VisibleValues()) {
          // An error in a visible cell ends the subtotal with that error. Code 2 is the exception,
          // since it ignores errors, and so is code 3, which counts an error as nonblank.
          if (value is FormulaError && function != 2 && function != 3) return value;
          if (value != null) nonblank++;
          // Only numbers and dates enter values; text and logical cells are left out of every
          // numeric code.
          if (value is double) values.Add((double)value);
          else if (value is DateTime) values.Add(DateSerial((DateTime)value));
        }
      }
      // From the cases: 1 average, 2 count of numbers, 3 count of nonblank cells, 4 maximum, 5
      // minimum, 6 product, 7 and 8 standard deviation, 9 sum, 10 and 11 variance. Codes 7 and 10
      // divide by n - 1; codes 8 and 11 divide by n.
      switch (function) {
        case 1: return values.Count == 0 ? Error("#DIV/0!") : Finite(values.Average());
        case 2: return (double)values.Count;
        case 3: return (double)nonblank;
        // Maximum, minimum and product of no numbers return 0 rather than an error.
        case 4: return values.Count == 0 ? 0d : values.Max();
        case 5: return values.Count == 0 ? 0d : values.Min();
        case 6: return values.Count == 0 ? 0d : Finite(values.Aggregate(1d, (a, b) => a * b));
        case 9: return Finite(values.Sum());
        case 7: case 8: case 10: case 11: {
          // Example with 2, 4 and 6: the mean is 4 and the squared deviations sum to 8. Code 10
          // gives 8/2 = 4, code 11 gives 8/3, and codes 7 and 8 give their square roots. A sample
          // code with a single number has count 0 and returns #DIV/0!.
          int count = values.Count - (function == 7 || function == 10 ? 1 : 0);
          if (count < 1) return Error("#DIV/0!");
          var mean = values.Average();
          var variance = values.Sum(n => (n - mean) * (n - mean)) / count;
          return Finite(function == 7 || function == 8 ? Math.Sqrt(variance) : variance);
        }
        // Codes outside 1 to 11 after the mapping, such as 0 or 12, give #VALUE!.
        default: return Error("#VALUE!");
      }
    }

    /// <summary>
    /// Implements TEXTSPLIT, which spreads text into a two-dimensional array, and TEXTBEFORE /
    /// TEXTAFTER, which cut the text at one chosen occurrence of a delimiter. All three split with
    /// SplitParts. Match mode 0 is case-sensitive and 1 is case-insensitive.
    /// </summary>
    private static object SplitText(string name, List<Func<object>> args) {
      Arity(args, 2, 6);
      string source = Text(Arg(args, 0)), delimiter = Text(Arg(args, 1));
      // An empty delimiter is #VALUE! for all three functions, even though SplitParts would accept
      // it.
      if (delimiter.Length == 0) return Error("#VALUE!");
      if (name == "TEXTSPLIT") {
        // With no row delimiter, SplitParts returns the whole text as one row.
        string rowDelimiter = Text(Arg(args, 2, ""));
        bool ignoreEmpty = Truth(Arg(args, 3, false));
        int modeValue = Integer(Arg(args, 4, 0d));
        if (modeValue != 0 && modeValue != 1) return Error("#VALUE!");
        var comparison = modeValue == 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Rows are split first, then each row into columns. With ignoreEmpty, empty cells are
        // removed, and a row left with no cells is dropped entirely.
        var rows = SplitParts(source, rowDelimiter, comparison).Select(line => SplitParts(line, delimiter, comparison)
          .Where(part => !ignoreEmpty || part.Length != 0).ToArray()).Where(line => line.Length != 0).ToList();
        // Only ignoreEmpty can empty every row, since SplitParts always returns at least one part.
        if (rows.Count == 0) return Error("#CALC!");
        int width = rows.Max(line => line.Length);
        // Rows shorter than the widest are filled with argument 6 or #N/A. Splitting "a,b;c" on
        // "," and ";" gives a, b on the first row and c, #N/A on the second.
        var result = new FormulaArray(rows.Count, width); object pad = Arg(args, 5, Error("#N/A"));
        for (int row = 0; row < rows.Count; row++)
          for (int col = 0; col < width; col++) result[row, col] = col < rows[row].Length ? rows[row][col] : pad;
        return result;
      }
      // Instance defaults to 1; a negative instance counts delimiters from the end.
      int count = Integer(Arg(args, 2, 1.0)), mode = Integer(Arg(args, 3, 0.0)), matchEnd = Integer(Arg(args, 4, 0.0));
      // Instance 0, or a mode or match-end value outside 0 and 1, is #VALUE!.
      if (count == 0 || mode < 0 || mode > 1 || matchEnd < 0 || matchEnd > 1) return Error("#VALUE!");
      var parts = SplitParts(source, delimiter, mode == 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
      // split is the number of parts before the chosen delimiter. For "a-b-c" on "-" the parts are
      // a, b, c. Instance 1 gives split 1, and instance -1 gives split 3 - 1 = 2.
      long split = count > 0 ? count : parts.Count + count;
      // Only splits from 1 to parts.Count - 1 name an actual delimiter. Instance 3 on "a-b-c"
      // gives split 3 and falls through.
      if (split > 0 && split < parts.Count) {
        // start is the offset of that delimiter: the lengths of the first split parts plus split -
        // 1 delimiters. For split 2 that is 1 + 1 + 1 = 3, so TEXTBEFORE returns "a-b" and
        // TEXTAFTER returns "c".
        int start = parts.Take((int)split).Sum(part => part.Length) + ((int)split - 1) * delimiter.Length;
        return name == "TEXTBEFORE" ? source.Substring(0, start) : source.Substring(start + delimiter.Length);
      }
      // With match-end 1, the end of the text acts as one more delimiter and its start as one
      // before the first. For "a-b" with instance 2, split 2 equals parts.Count, so TEXTBEFORE
      // gives the whole text and TEXTAFTER gives "". Instance -2 gives split 0 and the reverse.
      if (matchEnd == 1 && (split == 0 || split == parts.Count)) return name == "TEXTBEFORE" ? split == parts.Count ? source : "" : split == 0 ? source : "";
      // Otherwise the if-not-found argument is returned, or #N/A as a value.
      return Arg(args, 5, Error("#N/A"));
    }

    /// <summary>
    /// Splits input at each occurrence of delimiter using the given comparison. n occurrences yield
    /// n + 1 parts, and adjacent delimiters yield empty parts, so "a,,b" on "," gives a, "", b. An
    /// empty delimiter returns the input as the only part.
    /// </summary>
    private static List<string> SplitParts(string input, string delimiter, StringComparison comparison) {
      if (delimiter.Length == 0) return new List<string> { input };
      var result = new List<string>(); int start = 0, found;
      while ((found = input.IndexOf(delimiter, start, comparison)) >= 0) { result.Add(input.Substring(start, found - start)); start = found + delimiter.Length; }
      result.Add(input.Substring(start)); return result;
    }

    /// <summary>
    /// Decides from the text alone whether a formula could produce an array and must therefore be
    /// evaluated by Prepare or Refresh before its neighbours are read. A true answer only costs an
    /// early evaluation. A false answer means the formula is not evaluated ahead of time.
    /// </summary>
    private static bool MaySpill(string formula, HashSet<string> objectNames) {
      // Non-formulas cannot spill. 8193 allows the leading '=' plus the 8192 characters the Parser
      // accepts.
      if (formula.Length == 0 || formula.Length > 8193 || formula[0] != '=') return false;
      // A workbook object name may stand for a multi-cell range, so any use of one counts as
      // possibly spilling.
      if (UsesWorkbookName(formula, objectNames)) return true;
      // A formula with no '#' (spill reference), no ':' (range) and no call to an array function
      // is treated as scalar.
      if (formula.IndexOf('#') < 0 && formula.IndexOf(':') < 0 &&
          (formula.IndexOf('(') < 0 || !ArrayCall.IsMatch(formula))) return false;
      // Ordinary scalar formulas cannot spill, including a range passed to
      // an aggregate.
      Match root = RootFunction.Match(formula);
      // A formula that does not begin with a function call, such as "=A1:A3", may spill. So may
      // one whose first call is outside ScalarFunctions, such as "=FILTER(...)".
      if (!root.Success || !ScalarFunctions.Contains(root.Groups["name"].Value)) return true;
      // Finds the parenthesis that closes the root call, counting nesting and skipping quoted
      // text, where a doubled quote stays inside the quote. Anything after it means more operators
      // apply: "=SUM(A1:A3)" is scalar, while "=SUM(A1:A3)*B1:B3" may spill.
      int depth = 1; char quote = '\0';
      for (int i = root.Length; i < formula.Length; i++) {
        char c = formula[i];
        if (quote != '\0') { if (c == quote) { if (i + 1 < formula.Length && formula[i + 1] == quote) i++; else quote = '\0'; } }
        else if (c == '"' || c == '\'') quote = c;
        else if (c == '(') depth++;
        else if (c == ')' && --depth == 0) return formula.Substring(i + 1).Trim().Length != 0;
      }
      return false;
    }
    /// <summary>
    /// Functions whose result is taken as one value when they are the outermost call, even with
    /// range arguments.
    /// </summary>
    private static readonly HashSet<string> ScalarFunctions = new HashSet<string>(
      "SUM SUBTOTAL AVERAGE MIN MAX COUNT COUNTA COUNTBLANK PRODUCT MEDIAN SUMIF COUNTIF AVERAGEIF SUMIFS COUNTIFS AVERAGEIFS MAXIFS MINIFS CORREL XIRR VLOOKUP HLOOKUP MATCH XMATCH AND OR XOR CONCAT CONCATENATE TEXTJOIN TODAY DATE DATEVALUE YEAR MONTH DAY NETWORKDAYS DATEDIF EDATE EOMONTH WORKDAY WEEKDAY DAYS SUMPRODUCT LARGE SMALL PERCENTILE.INC PERCENTILE RANK RANK.EQ STDEV STDEV.S STDEV.P VAR VAR.S VAR.P PMT FV PV NPV".Split(' '),
      StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Calls that may return arrays. The preceding character must not be a letter or digit, so
    /// "XSORT(" is not taken for SORT, while "_xlfn.SORT(" still matches after the '.'.
    /// </summary>
    private static readonly Regex ArrayCall = new Regex(@"(?:^|[^A-Z0-9])(?:FILTER|SORT|UNIQUE|XLOOKUP|INDEX|SEQUENCE|TRANSPOSE|SORTBY|HSTACK|VSTACK|TAKE|DROP|CHOOSECOLS|CHOOSEROWS|TEXTSPLIT|LET)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures the name of the outermost call when the formula starts with one, such as "SUM" in
    /// "= SUM(".
    /// </summary>
    private static readonly Regex RootFunction = new Regex(@"^=\s*(?<name>[A-Z_][A-Z0-9_.]*)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Quoted text is matched as a whole before names. An object name inside "..." or '...' is
    /// therefore consumed as part of the quote and never seen as a name.
    /// </summary>
    private static readonly Regex ObjectTokens = new Regex("(?<quoted>\"(?:[^\"]|\"\")*\"|'(?:[^']|'')*')|(?<name>[A-Za-z_][A-Za-z0-9_.]*)", RegexOptions.Compiled);

    /// <summary>
    /// Invariant culture used for parsing and formatting throughout, apart from TEXT's de-DE
    /// choice, so results do not depend on the machine's regional settings.
    /// </summary>
    internal static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.InvariantCulture;
    private readonly Book book;
    /// <summary>
    /// Evaluated value of each cell by sheet and key. Literals are stored on first read; formulas
    /// are stored unless a depth failure or #LIMIT! occurred.
    /// </summary>
    private readonly Dictionary<Sheet, Dictionary<int, object>> cache = new Dictionary<Sheet,Dictionary<int,object>>();
    /// <summary>
    /// Cells covered by array results, excluding each array's top-left anchor, with the anchor key
    /// and the element shown there.
    /// </summary>
    private readonly Dictionary<Sheet, Dictionary<int, SpillCell>> spills = new Dictionary<Sheet,Dictionary<int,SpillCell>>();
    /// <summary>
    /// Formula cells currently being evaluated; finding a cell already here means a reference
    /// cycle.
    /// </summary>
    private readonly HashSet<Tuple<Sheet, int>> evaluating = new HashSet<Tuple<Sheet,int>>();
    /// <summary>
    /// Range reads of at least 64 cells, keyed by sheet, top, left, rows and columns, and totalled
    /// in rangeCells. Prepare, Refresh and Reset clear them.
    /// </summary>
    private readonly Dictionary<Tuple<Sheet, int, int, int, int>, FormulaArray> ranges = new Dictionary<Tuple<Sheet,int,int,int,int>,FormulaArray>();
    /// <summary>
    /// For each input cell, the formula cells that read it directly; Refresh walks this map from
    /// edited cells.
    /// </summary>
    private readonly Dictionary<Tuple<Sheet, int>, HashSet<Tuple<Sheet, int>>> dependents = new Dictionary<Tuple<Sheet,int>,HashSet<Tuple<Sheet,int>>>();
    /// <summary>
    /// Rectangles read by formulas on each sheet, with inclusive bounds, so an edit anywhere inside
    /// marks the reading formula.
    /// </summary>
    private readonly Dictionary<Sheet, HashSet<RangeDependency>> rangeDependents = new Dictionary<Sheet,HashSet<RangeDependency>>();
    /// <summary>
    /// Formula cells being evaluated, innermost last; recorded inputs are attributed to the last
    /// entry.
    /// </summary>
    private readonly List<Tuple<Sheet, int>> formulaStack = new List<Tuple<Sheet,int>>();
    /// <summary>
    /// Text each cell had when first read since the last snapshot, compared with the current text
    /// in Refresh.
    /// </summary>
    private readonly Dictionary<Sheet, Dictionary<int, string>> seen = new Dictionary<Sheet,Dictionary<int,string>>();
    /// <summary>
    /// Thresholds above which Refresh rebuilds everything instead of invalidating selectively.
    /// </summary>
    private const int MaxChangedCells = 20000, MaxRangeDependencies = 200000;
    private struct SpillCell { public int Anchor; public object Value; }
    private struct RangeDependency { public int Top, Left, Bottom, Right; public Tuple<Sheet, int> Formula; }
    /// <summary>
    /// rangeCells counts cells in cached range reads and spillCells cells covered by spills.
    /// activeNodes counts nested expression evaluations and depthFailures how often the 128-formula
    /// nesting limit was hit. suppressedDependencies is the open suppression count from Range.Read,
    /// and rangeDependencyCount the number of entries in rangeDependents.
    /// </summary>
    private int rangeCells, spillCells, activeNodes, depthFailures, suppressedDependencies, rangeDependencyCount;
    /// <summary>
    /// The formula cell that most recently hit the nesting limit; Deep resolves it from an empty
    /// stack.
    /// </summary>
    private Tuple<Sheet, int> deferredCell;
    /// <summary>
    /// snapshotShape holds Shape() at the last snapshot, and tracking turns on Seen recording.
    /// prepared and preparedDate let Prepare do its work once per day.
    /// </summary>
    private string snapshotShape; private bool tracking; private bool prepared; private DateTime preparedDate;
    // Called with each sheet and cell that is resolved.
    internal Action<Sheet, int> ObserveFormulaInput { get; set; }
    /// <summary>
    /// Receives each operator or function name with its result as formulas are evaluated.
    /// </summary>
    internal Action<string, object> ObserveFormulaStep { get; set; }
    private object FormulaStep(string operation, object result) {
      if (ObserveFormulaStep != null) ObserveFormulaStep(operation, result);
      return result;
    }

    public Calculator(Book book) { this.book = book; }
    /// <summary>
    /// Drops every cached value, spill and dependency record. Because prepared becomes false, the
    /// next read runs Prepare's work again.
    /// </summary>
    public void Reset() { cache.Clear(); spills.Clear(); ranges.Clear(); rangeCells = 0; spillCells = 0; prepared = false; ClearDependencies(); }
    public void Prepare() { Prepare(null); }
    /// <summary>
    /// checkCancellation is called before each cell is examined and before each is evaluated, so a
    /// callback that throws stops preparation between cells.
    /// </summary>
    internal void Prepare(Action checkCancellation) {
      var today = DateTime.Today;
      // Prepared state is kept until the calendar day changes, because TODAY results are cached
      // with everything else.
      if (prepared && preparedDate == today) return;
      if (prepared) Reset();
      preparedDate = today;
      var objectNames = new HashSet<string>(book.Sheets.SelectMany(sheet => sheet.Objects)
        .Where(item => item.HasFormulaName).Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
      // Candidates are evaluated in key order. An anchor's spill is therefore placed before later
      // cells in row-major order are resolved.
      foreach (Sheet sheet in book.Sheets)
        foreach (KeyValuePair<int, Cell> pair in sheet.Cells.Where(p => { if (checkCancellation != null) checkCancellation(); return MaySpill(p.Value.Text, objectNames); }).OrderBy(p => p.Key)) {
          if (checkCancellation != null) checkCancellation();
          ResolveTop(sheet, pair.Key);
        }
      // Range summaries are reusable only within an evaluation snapshot.
      ranges.Clear(); rangeCells = 0; prepared = true;
      // When spills exist, cached values other than arrays are dropped. A cell read before a spill
      // reached the cells it depends on may hold a stale value. Array results stay, matching the
      // spill entries already placed.
      if (spillCells > 0)
        foreach (var page in cache.Values)
          foreach (int key in page.Where(p => !(p.Value is FormulaArray)).Select(p => p.Key).ToList())
            page.Remove(key);
    }
    /// <summary>
    /// Counts expression nodes being evaluated at once. Once 256 are active, the next throws
    /// #LIMIT! without evaluating. The finally block restores the count on every exit, including a
    /// thrown error.
    /// </summary>
    private object GuardExpression(Func<object> evaluate) {
      if (activeNodes >= 256) throw Error("#LIMIT!");
      activeNodes++;
      try { return evaluate(); }
      finally { activeNodes--; }
    }
    /// <summary>
    /// Evaluates formula text against sheet without storing it in any cell. The first character,
    /// normally '=', is skipped, and errors come back as values.
    /// </summary>
    internal object Evaluate(Sheet sheet, string formula) { Prepare(); return Deep(() => Captured(() => new Parser(this, sheet, formula.Substring(1)).Parse())); }
    public bool IsSpillChild(Sheet sheet, int key) { return SpillOwner(sheet, key) >= 0; }
    /// <summary>
    /// Returns the anchor key whose array spilled into key, or -1 when no spill covers it.
    /// </summary>
    internal int SpillOwner(Sheet sheet, int key) {
      Prepare(); Dictionary<int, SpillCell> page; return spills.TryGetValue(sheet, out page) && page.TryGetValue(key, out SpillCell cell) ? cell.Anchor : -1;
    }
    /// <summary>
    /// Keys of cells covered by spills on the sheet, anchors excluded.
    /// </summary>
    internal IEnumerable<int> SpillKeys(Sheet sheet) {
      Prepare(); Dictionary<int, SpillCell> page; return spills.TryGetValue(sheet, out page) ? page.Keys : Enumerable.Empty<int>();
    }
    /// <summary>
    /// The anchor's array result, or null when the cell does not hold an array.
    /// </summary>
    internal FormulaArray SpillAt(Sheet sheet, int key) { Prepare(); return ResolveTop(sheet, key) as FormulaArray; }
    /// <summary>
    /// When the cell holds an array, returns its top-left element, with a blank element read as 0.
    /// </summary>
    public object Value(Sheet sheet, int key) { Prepare(); return First(ResolveTop(sheet, key)); }
    /// <summary>
    /// Reads through Deep so a read from outside any evaluation recovers from the nesting limit.
    /// </summary>
    private object ResolveTop(Sheet sheet, int key) { return Deep(() => Resolve(sheet, key)); }
    /// <summary>
    /// Retries an evaluation that hit Resolve's nesting limit. That limit returns #LIMIT! without
    /// caching and names the cell in deferredCell. This method resolves deferred cells from an
    /// empty stack, deepest first, until they are cached, then reruns evaluate, giving up after
    /// 2000 steps. For a chain of 300 cells each reading the next: the first run stops at cell 129
    /// and resolving 129 stops at 257. Cell 257 then resolves and caches, 129 follows, and the
    /// retry succeeds.
    /// </summary>
    private object Deep(Func<object> evaluate) {
      // Only the outermost call retries. Nested calls run directly, since retrying while cells are
      // on the stack would not reset the depth.
      if (evaluating.Count != 0) return evaluate();
      var dependencies = new List<Tuple<Sheet, int>>(); int guard = 0;
      while (true) {
        int before = depthFailures; deferredCell = null; var result = evaluate();
        if (depthFailures == before || deferredCell == null || guard >= 2000) return result;
        dependencies.Add(deferredCell);
        while (dependencies.Count > 0) {
          if (++guard >= 2000) return result;
          var dependency = dependencies[dependencies.Count - 1];
          before = depthFailures; deferredCell = null; Resolve(dependency.Item1, dependency.Item2);
          // A newly deferred cell is pushed for resolution first. A resolved cell, or one already
          // waiting in the list, is popped so the loop cannot cycle.
          if (depthFailures != before && deferredCell != null && !dependencies.Contains(deferredCell)) dependencies.Add(deferredCell);
          else dependencies.RemoveAt(dependencies.Count - 1);
        }
        guard++;
      }
    }

    // True when the formula mentions a named workbook object outside quoted text.
    internal static bool UsesWorkbookName(string formula, HashSet<string> names) {
      // Matches whole name tokens only. With an object "Sales", "=SUM(Sales)" is true, while
      // "=\"Sales\"" and "=Sales.Q1" are false.
      return names.Count != 0 && ObjectTokens.Matches(formula).Cast<Match>().Any(token => {
        return token.Groups["name"].Success && names.Contains(token.Value);
      });
    }
    /// <summary>
    /// Returns one cell's value, evaluating and caching it on first use. Every call, cache hits
    /// included, reports the cell to the observer, to Seen and as an input of the formula currently
    /// on formulaStack.
    /// </summary>
    private object Resolve(Sheet sheet, int key) {
      if (ObserveFormulaInput != null) ObserveFormulaInput(sheet, key);
      RecordCell(sheet, key);
      var page = cache.TryGetValue(sheet, out Dictionary<int, object> cached) ? cached : cache[sheet] = new Dictionary<int, object>();
      if (page.TryGetValue(key, out object value)) return value;
      // A missing or empty cell has no value of its own: it shows the element spilled into it, or
      // null for blank. Nothing is cached for it, so a later spill is still seen.
      if (!sheet.Cells.TryGetValue(key, out Cell cell) || cell.Text.Length == 0) {
        return spills.TryGetValue(sheet, out Dictionary<int, SpillCell> spill) && spill.TryGetValue(key, out SpillCell occupied) ? occupied.Value : null;
      }
      string raw = cell.Text;
      // Literals are parsed once and cached.
      if (raw[0] != '=') { value = Literal(raw); page[key] = value; return value; }
      var formulaCell = Tuple.Create(sheet, key);
      // At 128 nested formula cells, the read returns #LIMIT! and counts a depth failure. Deep
      // later uses deferredCell to evaluate this cell separately and retry.
      if (evaluating.Count >= 128) { depthFailures++; deferredCell = formulaCell; return Error("#LIMIT!"); }
      // A cell already on the stack is a cycle, and the read returns #CYCLE!. Formulas that
      // receive it may cache it like any other error.
      if (!evaluating.Add(formulaCell)) return Error("#CYCLE!");
      // A formula first evaluated inside a suppressed range read still records its own inputs.
      int failures = depthFailures, suppressed = suppressedDependencies; suppressedDependencies = 0; formulaStack.Add(formulaCell);
      try {
        value = new Parser(this, sheet, raw.Substring(1)).Parse();
        // The spill is registered before the value is cached. A blocked or oversized spill throws,
        // and the cell's value becomes #SPILL! or #LIMIT!.
        if (value is FormulaArray array) AddSpill(sheet, key, array);
        // A formula that yields a blank, such as "=A1" on an empty cell, shows 0.
        if (value == null) value = 0d;
      } catch (FormulaError error) { value = error; }
      finally { evaluating.Remove(formulaCell); formulaStack.RemoveAt(formulaStack.Count - 1); suppressedDependencies = suppressed; }
      // Results affected by a depth failure, and #LIMIT! results, stay uncached so a retry
      // recomputes them.
      if (depthFailures == failures && (!(value is FormulaError) || ((FormulaError)value).Message != "#LIMIT!")) page[key] = value;
      return value;
    }
    /// <summary>
    /// Turns non-formula text into a value. A leading apostrophe keeps the rest as text, so "'123"
    /// is the string "123". TRUE and FALSE in any case become logicals, yyyy-MM-dd text from year
    /// 1900 becomes a date, and invariant-culture numbers become doubles. Everything else,
    /// including text that parses to infinity or NaN, stays text.
    /// </summary>
    private static object Literal(string raw) {
      if (raw[0] == '\'') return raw.Substring(1);
      if (string.Equals(raw, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
      if (string.Equals(raw, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
      if (raw.Length == 10 && raw[4] == '-' && raw[7] == '-' && DateTime.TryParseExact(raw, "yyyy-MM-dd", Culture, System.Globalization.DateTimeStyles.None, out DateTime date) && date.Year >= 1900) return date;
      double number;
      return double.TryParse(raw, System.Globalization.NumberStyles.Float, Culture, out number) && !double.IsInfinity(number) && !double.IsNaN(number) ? number : (object)raw;
    }
    private void AddSpill(Sheet sheet, int key, FormulaArray array) {
      // A key decodes as row = key / Book.Columns and column = key % Book.Columns: with 200
      // columns, key 405 is row 2, column 5.
      int row = key / Book.Columns, column = key % Book.Columns;
      // From the anchor, the spill must fit within Book.Rows rows and Book.Columns columns.
      if (row + array.Rows > Book.Rows || column + array.Columns > Book.Columns) throw Error("#SPILL!");
      // Limits the cells covered by all spills together to 250000, anchors not counted.
      if (spillCells + array.Rows * array.Columns - 1 > 250000) throw Error("#LIMIT!");
      Dictionary<int, SpillCell> page;
      if (!spills.TryGetValue(sheet, out page)) spills[sheet] = page = new Dictionary<int, SpillCell>();
      for (int r = 0; r < array.Rows; r++)
        for (int c = 0; c < array.Columns; c++) {
          if (r == 0 && c == 0) continue;
          int target = Book.Key(row + r, column + c);
          // Each target is recorded as an input of the anchor before the blocking check. A failed
          // spill does not raise spillCells, so Refresh can stay incremental, and an edit to the
          // blocking cell then invalidates the anchor.
          RecordBlocker(sheet, target, key);
          Cell existing;
          // Another spill or any non-empty cell in the way gives #SPILL!. All targets are checked
          // before any is claimed, so a failed spill leaves no partial entries.
          if (page.ContainsKey(target) || sheet.Cells.TryGetValue(target, out existing) && existing.Text.Length > 0) throw Error("#SPILL!");
        }
      for (int r = 0; r < array.Rows; r++)
        for (int c = 0; c < array.Columns; c++)
          if (r != 0 || c != 0) page.Add(Book.Key(row + r, column + c), new SpillCell { Anchor = key, Value = array[r, c] ?? 0d });
      spillCells += array.Rows * array.Columns - 1;
    }
    /// <summary>
    /// Display text for a cell. Numbers and dates use the cell's Format when one is set; every
    /// other value uses ScalarText.
    /// </summary>
    public string Display(Sheet sheet, int key) {
      object v = Value(sheet, key);
      if (!(v is double) && !(v is DateTime)) return ScalarText(v);
      string fmt = sheet.Read(key).Format;
      if (fmt == "") return ScalarText(v);
      // The two date formats convert the value with DateValue, so a number is read as a date
      // serial. A serial out of range shows the error text, such as #NUM!.
      if (fmt == "yyyy-MM-dd" || fmt == "dd.MM.yyyy") { try { return DateValue(v).ToString(fmt, Culture); } catch (FormulaError error) { return error.Message; } }
      // Any other format is applied to the number as a .NET numeric format, with dates turned into
      // serials first.
      return Number(v).ToString(fmt, Culture);
    }
    /// <summary>
    /// Dates appear as yyyy-MM-dd and numbers with 15 significant digits (1/3 shows
    /// 0.333333333333333, 0.1+0.2 shows 0.3). Logicals appear as TRUE or FALSE, errors as their
    /// message and strings unchanged; null and arrays give "".
    /// </summary>
    internal static string ScalarText(object value) { return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd", Culture) : value is double ? ((double)value).ToString("G15", Culture) : value is bool ? (((bool)value) ? "TRUE" : "FALSE") : (value is FormulaError ? ((FormulaError)value).Message : value as string ?? ""); }
    /// <summary>
    /// Serial number of a date: whole days from the base date in the code, plus one for dates on or
    /// after the second date, so no date has serial 60. DateValue undoes this by rejecting 60 and
    /// subtracting one above it. The time of day is dropped.
    /// </summary>
    internal static double DateSerial(DateTime value) { return (value.Date - new DateTime(1899, 12, 31)).TotalDays + (value >= new DateTime(1900, 3, 1) ? 1 : 0); }
    private static FormulaError Error(string message) { return new FormulaError(message); }
    /// <summary>
    /// Turns an error value into a thrown error and passes any other value through; callers use it
    /// so the first error ends the calculation.
    /// </summary>
    private static object Checked(object value) { if (value is FormulaError) throw (FormulaError)value; return value; }
    /// <summary>
    /// Reduces an array to its top-left element, with null read as 0, so a cell holding an array is
    /// used as one value.
    /// </summary>
    private static object First(object value) { var array = value as FormulaArray; return array == null ? value : array[0, 0] ?? 0d; }
    /// <summary>
    /// Dates count as numbers wherever this test is used, through their serial.
    /// </summary>
    private static bool IsNumber(object value) { return value is double || value is DateTime; }
    /// <summary>
    /// Blank is 0, a date is its serial, TRUE is 1 and FALSE is 0. Text, arrays and other values
    /// throw #VALUE!, and errors are rethrown.
    /// </summary>
    private static double Number(object value) {
      Checked(value);
      if (value == null) return 0d;
      if (value is DateTime) return DateSerial((DateTime)value);
      if (value is double) return (double)value;
      if (value is bool) return (bool)value ? 1d : 0d;
      throw Error("#VALUE!");
    }
    /// <summary>
    /// Coercion for arithmetic operators. Unlike Number it accepts text: trimmed numeric text such
    /// as " 12 ", percent text ("50%" gives 0.5) and yyyy-MM-dd dates from 1900 on. Other text
    /// throws #VALUE!.
    /// </summary>
    internal static double ArithmeticNumber(object value) {
      string text = value as string;
      if (text == null) return Number(value);
      text = text.Trim(); double number;
      if (double.TryParse(text, System.Globalization.NumberStyles.Float, Culture, out number) && !double.IsInfinity(number) && !double.IsNaN(number)) return number;
      if (text.EndsWith("%", StringComparison.Ordinal) && double.TryParse(text.Substring(0, text.Length - 1).TrimEnd(), System.Globalization.NumberStyles.Float, Culture, out number) && !double.IsInfinity(number)) return number / 100;
      if (DateTime.TryParseExact(text, "yyyy-MM-dd", Culture, System.Globalization.DateTimeStyles.None, out DateTime date) && date.Year >= 1900) return DateSerial(date);
      throw Error("#VALUE!");
    }
    /// <summary>
    /// 0^0 is #NUM! and 0 to a negative power is #DIV/0!. Results that overflow or are NaN, such as
    /// 2^1024 or (-8)^0.5, become #NUM! through Finite.
    /// </summary>
    internal static double Power(double number, double exponent) {
      if (number == 0 && exponent == 0) throw Error("#NUM!");
      if (number == 0 && exponent < 0) throw Error("#DIV/0!");
      return Finite(Math.Pow(number, exponent));
    }
    private static double Finite(double value) { if (double.IsInfinity(value) || double.IsNaN(value)) throw Error("#NUM!"); return value; }
    /// <summary>
    /// Text is true or false only when bool.TryParse accepts it, such as "true" or "FALSE"; other
    /// text is #VALUE!. Numbers are true when nonzero, and a blank is false.
    /// </summary>
    private static bool Truth(object value) { Checked(value); if (value is string) { bool truth; if (bool.TryParse((string)value, out truth)) return truth; throw Error("#VALUE!"); } return Number(value) != 0d; }
    /// <summary>
    /// The cast truncates toward zero, so 2.9 gives 2 and -2.7 gives -2. Values outside the int
    /// range give #NUM!.
    /// </summary>
    private static int Integer(object value) { double number = Number(value); if (number < int.MinValue || number > int.MaxValue) throw Error("#NUM!"); return (int)number; }
    private static string Text(object value) { return ScalarText(Checked(value)); }
    /// <summary>
    /// Orders two values: numbers and dates first, then text compared case-insensitively by
    /// ordinal, then logicals with FALSE before TRUE. Different kinds never compare equal, so the
    /// text "1" sorts after every number.
    /// </summary>
    private static int Order(object a, object b) {
      Checked(a); Checked(b);
      // Blank cells compare as their corresponding empty value or zero.
      if (a == null) a = b is string ? "" : b is bool ? (object)false : 0d;
      // When both are blank, a becomes 0 first and b then also becomes 0, so two blanks are equal.
      if (b == null) b = a is string ? "" : a is bool ? (object)false : 0d;
      int ta = IsNumber(a) ? 0 : a is string ? 1 : 2, tb = IsNumber(b) ? 0 : b is string ? 1 : 2;
      if (ta != tb) return ta.CompareTo(tb);
      return ta == 0 ? Number(a).CompareTo(Number(b)) : ta == 1 ? StringComparer.OrdinalIgnoreCase.Compare((string)a, (string)b) : ((bool)a).CompareTo((bool)b);
    }
    /// <summary>
    /// Maps a three-way comparison to an operator; anything not listed, in practice "&gt;=", tests
    /// greater or equal.
    /// </summary>
    private static bool Compare(string op, int comparison) { switch (op) { case "=": return comparison == 0; case "<>": return comparison != 0; case "<": return comparison < 0; case ">": return comparison > 0; case "<=": return comparison <= 0; default: return comparison >= 0; } }
    /// <summary>
    /// Applies one binary operator to two scalars; Broadcast calls it per element. &amp; joins
    /// display texts up to 32767 characters. Comparisons use Order without coercion, and arithmetic
    /// coerces both sides with ArithmeticNumber.
    /// </summary>
    private static object Operation(string op, object left, object right) {
      Checked(left); Checked(right);
      if (op == "&") { string text = Text(left) + Text(right); if (text.Length > 32767) throw Error("#LIMIT!"); return text; }
      // Comparisons are recognised by their first character, one of '=', '<' or '>'.
      if ("=<>".IndexOf(op[0]) >= 0) return Compare(op, Order(left, right));
      double a = ArithmeticNumber(left), b = ArithmeticNumber(right);
      if (op == "/" && b == 0) throw Error("#DIV/0!");
      if (op == "^") return Power(a, b);
      // Finite turns an overflow such as 1e308*10 into #NUM!.
      return Finite(op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : op == "/" ? a / b : Math.Pow(a, b));
    }
    /// <summary>
    /// Applies transform element by element. A scalar is paired with every cell, so an array 1, 2
    /// plus 10 gives 11, 12. Two arrays must have identical shapes; a single row or column is not
    /// stretched. With arrays, an error thrown for one cell is stored in that cell; with two
    /// scalars it propagates.
    /// </summary>
    private static object Broadcast(object left, object right, Func<object, object, object> transform) {
      var leftArray = left as FormulaArray; var rightArray = right as FormulaArray;
      if (leftArray == null && rightArray == null) return transform(left, right);
      if (leftArray != null && rightArray != null && (leftArray.Rows != rightArray.Rows || leftArray.Columns != rightArray.Columns)) throw Error("#VALUE!");
      var shape = leftArray ?? rightArray; var result = new FormulaArray(shape.Rows, shape.Columns);
      for (int r = 0; r < shape.Rows; r++) for (int c = 0; c < shape.Columns; c++) {
        try { result[r, c] = transform(leftArray == null ? left : leftArray[r, c], rightArray == null ? right : rightArray[r, c]); } catch (FormulaError error) { result[r, c] = error; }
      }
      return result;
    }

    /// <summary>
    /// Number of cells invalidated by the last incremental Refresh, counting edited cells and their
    /// dependents; 0 after a full rebuild.
    /// </summary>
    internal int LastInvalidated { get; private set; }
    internal bool LastWasFull { get; private set; }
    /// <summary>
    /// Turning tracking off makes the next Refresh rebuild fully and take a new snapshot.
    /// </summary>
    private void ClearDependencies() { dependents.Clear(); rangeDependents.Clear(); rangeDependencyCount = 0; seen.Clear(); snapshotShape = null; tracking = false; }
    /// <summary>
    /// Remembers a cell's text the first time it is read after a snapshot. A missing cell is
    /// recorded as "", so text typed there later counts as a change.
    /// </summary>
    internal void Seen(Sheet sheet, int key) {
      if (!tracking) return;
      Dictionary<int, string> page; if (!seen.TryGetValue(sheet, out page)) seen[sheet] = page = new Dictionary<int, string>();
      if (!page.ContainsKey(key)) { Cell cell; page[key] = sheet.Cells.TryGetValue(key, out cell) ? cell.Text : ""; }
    }
    internal void RecordBlocker(Sheet sheet, int blocker, int formula) {
      // A destination may not exist yet; still remember that future edits invalidate it.
      Seen(sheet, blocker);
      var blockerKey = Tuple.Create(sheet, blocker); HashSet<Tuple<Sheet, int>> values;
      if (!dependents.TryGetValue(blockerKey, out values)) dependents[blockerKey] = values = new HashSet<Tuple<Sheet,int>>();
      values.Add(Tuple.Create(sheet, formula));
    }
    /// <summary>
    /// Records key as an input of the innermost formula being evaluated. Top-level reads have no
    /// formula, and reads inside a suppressed range read are covered by the range record instead.
    /// </summary>
    private void RecordCell(Sheet sheet, int key) { Seen(sheet, key); if (formulaStack.Count == 0 || suppressedDependencies > 0) return; var inputKey = Tuple.Create(sheet, key); HashSet<Tuple<Sheet, int>> values; if (!dependents.TryGetValue(inputKey, out values)) dependents[inputKey] = values = new HashSet<Tuple<Sheet,int>>(); values.Add(formulaStack[formulaStack.Count - 1]); }

    /// <summary>
    /// Records a rectangle read by the innermost formula. Unlike RecordCell it ignores suppression,
    /// since it replaces the suppressed per-cell records.
    /// </summary>
    internal void RecordRange(Sheet sheet, int top, int left, int rows, int columns) {
      if (formulaStack.Count == 0) return;
      HashSet<RangeDependency> values; if (!rangeDependents.TryGetValue(sheet, out values)) rangeDependents[sheet] = values = new HashSet<RangeDependency>();
      if (values.Add(new RangeDependency { Top = top, Left = left, Bottom = top + rows - 1, Right = left + columns - 1, Formula = formulaStack[formulaStack.Count - 1] })) rangeDependencyCount++;
    }
    /// <summary>
    /// A counter rather than a flag, so nested range reads each restore their own level.
    /// </summary>
    internal void SuppressCellDependencies(bool suppress) { suppressedDependencies += suppress ? 1 : -1; }
    /// <summary>
    /// Builds a signature of the state, other than cell text, that affects results: today's date,
    /// and each sheet's name and object identity. It also covers the filtered rows, by count and an
    /// order-sensitive hash, and each object's name, kind, bounds and settings. Any difference
    /// makes Refresh rebuild fully.
    /// </summary>
    private string Shape() {
      var builder = new StringBuilder(); builder.Append(DateTime.Today.ToString("yyyyMMdd", Culture)).Append('|');
      foreach (Sheet sheet in book.Sheets) { builder.Append(sheet.Name).Append('/').Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(sheet)).Append('/'); builder.Append(sheet.FilteredRows.Count).Append('/').Append(sheet.FilteredRows.Aggregate(17L, (hash, row) => hash * 31 + row)).Append('/'); foreach (SheetObject item in sheet.Objects) builder.Append(item.Name).Append(':').Append(item.Kind).Append(':').Append(item.Start).Append(':').Append(item.End).Append(':').Append(item.Settings).Append(';'); builder.Append('|'); }
      return builder.ToString();
    }
    /// <summary>
    /// seen starts empty and fills as cells are read, so only cells read after this point are
    /// compared.
    /// </summary>
    private void TakeSnapshot() { seen.Clear(); snapshotShape = Shape(); tracking = true; }

    /// <summary>
    /// Brings caches up to date after edits. A full Reset happens on the first call, while any
    /// spill exists, when range records exceed MaxRangeDependencies, or when Shape changed.
    /// Otherwise only edited cells and the formulas that depend on them, directly or through
    /// ranges, are invalidated.
    /// </summary>
    public void Refresh() {
      LastInvalidated = 0;
      LastWasFull = true;
      // After a full reset nothing is recomputed here; the next read runs Prepare.
      if (!tracking || spillCells > 0 || rangeDependencyCount > MaxRangeDependencies || Shape() != snapshotShape) { Reset(); TakeSnapshot(); return; }
      var changed = new List<Tuple<Sheet, int>>();
      foreach (var entry in seen) {
        if (!book.Sheets.Contains(entry.Key)) continue;
        // ReferenceEquals is a fast path for unchanged strings; text that differs by value marks
        // the cell as changed.
        foreach (var pair in entry.Value) { Cell cell; string now = entry.Key.Cells.TryGetValue(pair.Key, out cell) ? cell.Text : ""; if (!ReferenceEquals(now, pair.Value) && now != pair.Value) changed.Add(Tuple.Create(entry.Key, pair.Key)); }
        // Too many changed cells fall back to a full rebuild.
        if (changed.Count > MaxChangedCells) break;
      }
      if (changed.Count > MaxChangedCells) { Reset(); TakeSnapshot(); return; }
      LastWasFull = false;
      // No change leaves every cache in place.
      if (changed.Count == 0) return;
      // Walk from edited cells to the formulas that depend on them.
      var affected = new HashSet<Tuple<Sheet, int>>(); var pending = new Queue<Tuple<Sheet, int>>(changed); long rangeChecks = 0;
      while (pending.Count > 0) {
        // Breadth-first walk. A cell already affected is skipped, so cycles among dependents end.
        var item = pending.Dequeue(); if (!affected.Add(item)) continue;
        // Very large dependency graphs are rebuilt in full instead.
        if (affected.Count > 100000 || rangeChecks > 50000000) { Reset(); TakeSnapshot(); LastWasFull = true; return; }
        HashSet<Tuple<Sheet, int>> values; if (dependents.TryGetValue(item, out values)) foreach (var next in values) pending.Enqueue(next);
        // Every rectangle recorded on the edited cell's sheet is tested to see whether it contains
        // the cell's row and column.
        HashSet<RangeDependency> sheetRanges; if (rangeDependents.TryGetValue(item.Item1, out sheetRanges)) { int row = item.Item2 / Book.Columns, column = item.Item2 % Book.Columns; rangeChecks += sheetRanges.Count; foreach (RangeDependency range in sheetRanges) if (row >= range.Top && row <= range.Bottom && column >= range.Left && column <= range.Right) pending.Enqueue(range.Formula); }
      }
      foreach (var item in affected) { Dictionary<int, object> page; if (cache.TryGetValue(item.Item1, out page)) page.Remove(item.Item2); }
      // Every cached range read is discarded, since any of them may contain an invalidated cell.
      ranges.Clear(); rangeCells = 0; LastInvalidated = affected.Count;
      // Removing invalidated cells from seen lets their next read record the current text as the
      // new baseline.
      foreach (var item in affected) { Dictionary<int, string> page; if (seen.TryGetValue(item.Item1, out page)) page.Remove(item.Item2); }
      // Affected formulas that may spill are evaluated again.
      var objectNames = new HashSet<string>(book.Sheets.SelectMany(sheet => sheet.Objects)
        .Where(item => item.HasFormulaName).Select(item => item.Name), StringComparer.OrdinalIgnoreCase);
      // The incremental path runs only when no spill exists, and Prepare does no work while
      // prepared is set. Edited formulas that may now spill are therefore evaluated here, placing
      // their spills before neighbours are read.
      foreach (var item in affected)
        if (item.Item1.Cells.TryGetValue(item.Item2, out Cell cell) && MaySpill(cell.Text, objectNames)) ResolveTop(item.Item1, item.Item2);
    }
    /// <summary>
    /// Throws #VALUE! when the count is outside min..max, or when one of the first min arguments
    /// was left empty, as in "F(,1)".
    /// </summary>
    private static void Arity(List<Func<object>> args, int min, int max) { if (args.Count < min || args.Count > max || args.Take(min).Any(a => a == null)) throw Error("#VALUE!"); }
    /// <summary>
    /// Evaluates argument index on each call, returning fallback when the argument was omitted or
    /// not given. Callers keep the result where they need it more than once.
    /// </summary>
    private static object Arg(List<Func<object>> args, int index, object fallback = null) { return index < args.Count && args[index] != null ? args[index]() : fallback; }
    /// <summary>
    /// Runs expression and returns a thrown FormulaError as a value instead.
    /// </summary>
    private static object Captured(Func<object> expression) { try { return expression(); } catch (FormulaError error) { return error; } }
    /// <summary>
    /// A Range is read into an array and each element is yielded. Any other value, including null
    /// or an error, is yielded once as is.
    /// </summary>
    private static IEnumerable<object> Flatten(object value) { var array = Materialize(value) as FormulaArray; return array != null ? array.Values() : new[] { value }; }

    /// <summary>
    /// Dispatches a call by its upper-cased name, with _XLFN. and _XLWS. prefixes already removed
    /// by the Parser; unknown names throw #NAME?. Arguments are unevaluated closures, so each
    /// helper chooses which ones run and when.
    /// </summary>
    private static object Function(string name, List<Func<object>> args) {
      switch (name) {
        case "SUBTOTAL": return Subtotal(args);
        case "CORREL": return Correlation(args);
        case "XIRR": return IrregularReturn(args);
        case "TEXT": return FormatAsText(args);
        case "TEXTBEFORE": case "TEXTAFTER": case "TEXTSPLIT": return SplitText(name, args);
        case "IF":
          Arity(args, 2, 3);
          object selector = Materialize(Arg(args, 0));
          // A single condition runs only the chosen branch; an omitted third argument yields
          // FALSE.
          if (!(selector is FormulaArray)) return Materialize(Arg(args, Truth(selector) ? 1 : 2, false));
          FormulaArray mask = (FormulaArray)selector;
          // Materialize both arguments once; every true/false cell shares them.
          object yes = Captured(() => Materialize(Arg(args, 1))), no = Captured(() => Materialize(Arg(args, 2, false)));
          return SelectArray(mask, yes, no);
        case "IFNA": case "IFERROR":
          Arity(args, 2, 2);
          // The tested value is captured, so an error becomes a value to inspect instead of ending
          // the call.
          object value = Captured(() => Materialize(Arg(args, 0)));
          FormulaArray maybe = value as FormulaArray;
          Func<object, bool> matches = item => item is FormulaError && (name == "IFERROR" || ((FormulaError)item).Message == "#N/A");
          // The fallback argument is evaluated only when a scalar value matches, or when an array
          // contains a matching element.
          if (maybe == null) return matches(value) ? Materialize(Arg(args, 1)) : value;
          if (!maybe.Values().Any(matches)) return maybe;
          // IFERROR replaces any error and IFNA only #N/A. An array fallback must have the same
          // shape as the value.
          return Broadcast(maybe, Materialize(Arg(args, 1)), (item, fallback) => matches(item) ? fallback : item);
        case "ISNUMBER": case "ISTEXT": case "ISNA": case "ISLOGICAL": case "ISERROR": case "ISBLANK":
          Arity(args, 1, 1);
          // Capturing makes errors testable, so ISERROR of 1/0 is TRUE instead of #DIV/0!. ISBLANK
          // is true only for null, so a cell holding empty text is not blank. Dates count as
          // numbers for ISNUMBER.
          return Broadcast(Captured(() => Materialize(Arg(args, 0))), null, (item, unused) => (
            name == "ISERROR" ? item is FormulaError : name == "ISNA" ? item is FormulaError && ((FormulaError)item).Message == "#N/A" :
            name == "ISNUMBER" ? IsNumber(item) : name == "ISTEXT" ? item is string : name == "ISBLANK" ? item == null : item is bool));
        case "TRUE": case "NA": case "FALSE":
          Arity(args, 0, 0); return name == "NA" ? Error("#N/A") : (object)(name == "TRUE");
        case "NOT":
          Arity(args, 1, 1); return Broadcast(Materialize(Arg(args, 0)), null, (item, unused) => !Truth(item));
        case "OR": case "AND": {
          Arity(args, 1, 255);
          // Text and blank values are skipped.
          var truths = args.Where(a => a != null).SelectMany(a => Flatten(a())).Where(v => v != null && !(v is string)).Select(Truth).ToList();
          if (truths.Count == 0) throw Error("#VALUE!");
          return name == "AND" ? truths.All(v => v) : truths.Any(v => v);
        }
        case "COUNTA": case "MEDIAN": case "COUNTBLANK": case "AVERAGE": case "PRODUCT": case "COUNT": case "SUM": case "MIN": case "MAX":
          return Aggregate(name, args);
        case "COUNTIFS": case "SUMIFS": case "MAXIFS": case "MINIFS": case "AVERAGEIFS": case "AVERAGEIF": case "COUNTIF": case "SUMIF":
          return ConditionalAggregate(name, args);
        case "XMATCH": case "XLOOKUP": case "VLOOKUP": case "HLOOKUP": case "INDEX": case "MATCH": return Lookup(name, args);
        case "TEXTJOIN": case "CONCAT": case "SEARCH": case "FIND": case "TRIM": case "LEFT": case "SUBSTITUTE": case "VALUE": case "RIGHT": case "UPPER": case "LOWER": case "CLEAN": case "MID": case "LEN": case "CONCATENATE": return TextFunction(name, args);
        case "DATE": case "YEAR": case "DATEVALUE": case "DATEDIF": case "EOMONTH": case "EDATE": case "MONTH": case "TODAY": case "DAY": case "NETWORKDAYS": return DateFunction(name, args);
        case "SEQUENCE": case "SORTBY": case "HSTACK": case "VSTACK": case "FILTER": case "UNIQUE": case "SORT": case "TAKE": case "DROP": case "CHOOSECOLS": case "CHOOSEROWS": case "TRANSPOSE": return ArrayFunction(name, args);
        case "SQRT": case "SIGN": case "ROUNDDOWN": case "PI": case "CEILING": case "ROUNDUP": case "POWER": case "FLOOR": case "ROUND": case "TRUNC": case "MOD": case "INT": case "ABS": return MathFunction(name, args);
        case "SWITCH": case "CHOOSE": case "XOR": case "IFS": return LogicFunction(name, args);
        case "RANK": case "SUMPRODUCT": case "PERCENTILE": case "RANK.EQ": case "STDEV.S": case "STDEV.P": case "LARGE": case "SMALL": case "STDEV": case "VAR.S": case "VAR.P": case "VAR": case "PERCENTILE.INC": return Statistics(name, args);
        case "PV": case "FV": case "NPV": case "PMT": return Finance(name, args);
        case "DAYS": case "WORKDAY": case "WEEKDAY": return CalendarFunction(name, args);
        default: throw Error("#NAME?");
      }
    }
    /// <summary>
    /// Builds IF's result for an array condition cell by cell. Array branches must match the
    /// condition's shape, and scalar branches are reused for every cell. A condition cell that is
    /// not logical stores its error in that cell only.
    /// </summary>
    private static FormulaArray SelectArray(FormulaArray mask, object yes, object no) {
      FormulaArray yesArray = yes as FormulaArray, noArray = no as FormulaArray;
      if ((yesArray != null && (yesArray.Rows != mask.Rows || yesArray.Columns != mask.Columns)) ||
          (noArray != null && (noArray.Rows != mask.Rows || noArray.Columns != mask.Columns))) throw Error("#VALUE!");
      var result = new FormulaArray(mask.Rows, mask.Columns);
      for (int r = 0; r < mask.Rows; r++)
        for (int c = 0; c < mask.Columns; c++) {
          try { result[r, c] = Truth(mask[r, c]) ? (yesArray == null ? yes : yesArray[r, c]) : (noArray == null ? no : noArray[r, c]); }
          catch (FormulaError error) { result[r, c] = error; }
        }
      return result;
    }
    /// <summary>
    /// Implements COUNT, COUNTA, COUNTBLANK, SUM, PRODUCT, MIN, MAX, MEDIAN and AVERAGE in one pass
    /// over the arguments. Values given directly are coerced more freely than values reached
    /// through references.
    /// </summary>
    private static object Aggregate(string name, List<Func<object>> args) {
      // COUNTBLANK takes exactly one argument. The others accept none at all, so SUM() is 0.
      Arity(args, name == "COUNTBLANK" ? 1 : 0, name == "COUNTBLANK" ? 1 : 255);
      double sum = 0, min = double.PositiveInfinity, max = double.NegativeInfinity, product = 1;
      var numbers = name == "MEDIAN" ? new List<double>() : null;
      int count = 0, nonBlank = 0, blank = 0, cells = 0;
      foreach (Func<object> item in args) {
        if (item == null) continue;
        object value = item();
        // A value counts as coming from a reference when the argument is a single-cell Reference
        // delegate, or when it evaluates to a Range or an array.
        bool reference = item.Target is Reference || value is Range || value is FormulaArray;
        Range range = value as Range; FormulaArray array = value as FormulaArray;
        cells += range != null ? range.CellCount : array != null ? array.Rows * array.Columns : 1;
        // The cell count across the arguments read so far is limited to 250000, checked before
        // each argument's cells are read.
        if (cells > 250000) throw Error("#LIMIT!");
        // Ranges are read cell by cell through ReadForAggregate rather than the cached Read, so
        // each cell is recorded as a direct input.
        foreach (object element in range != null ? range.ReadForAggregate() : Flatten(value)) {
          if (element != null) nonBlank++;
          // Empty text counts as nonblank for COUNTA and as blank for COUNTBLANK at the same time.
          if (element == null || Equals(element, "")) blank++;
          if (name == "COUNTA" || name == "COUNTBLANK") continue;
          // COUNT skips errors; every other name throws the first error it meets.
          if (name != "COUNT") Checked(element);
          double number;
          // Booleans and numeric text count only when given directly,
          // not through a reference.
          if (IsNumber(element) || (!reference && element is bool)) number = Number(element);
          else if (reference || !(element is string) || !double.TryParse((string)element, System.Globalization.NumberStyles.Float, Culture, out number) || double.IsInfinity(number) || double.IsNaN(number)) {
            if (reference || !(element is string) || name == "COUNT") continue;
            throw Error("#VALUE!");
          }
          count++; sum += number; product *= number; min = Math.Min(min, number); max = Math.Max(max, number);
          if (numbers != null) numbers.Add(number);
        }
      }
      switch (name) {
        case "COUNT": return (double)count; case "COUNTA": return (double)nonBlank; case "COUNTBLANK": return (double)blank;
        // PRODUCT of no numbers is 0, not 1.
        case "SUM": return Finite(sum); case "PRODUCT": return count == 0 ? 0d : Finite(product);
        case "MIN": return count == 0 ? 0d : min; case "MAX": return count == 0 ? 0d : max;
        // After sorting, the two middle elements (the same element when the count is odd) are
        // halved and then added, which keeps the sum from overflowing. For 1, 3, 5, 9 this gives
        // 3/2 + 5/2 = 4.
        case "MEDIAN": if (numbers.Count == 0) throw Error("#NUM!"); numbers.Sort(); return numbers[(numbers.Count - 1) / 2] / 2 + numbers[numbers.Count / 2] / 2;
        // AVERAGE of no numbers is #DIV/0!.
        default: if (count == 0) throw Error("#DIV/0!"); return Finite(sum / count);
      }
    }
    /// <summary>
    /// Converts a wildcard pattern to a case-insensitive regex. * is any run, ? is any one
    /// character, and ~ before *, ? or ~ makes that character literal, so "a~*b*" matches "a*bc".
    /// whole anchors both ends; SEARCH passes false to find the pattern anywhere. Singleline lets *
    /// cross line breaks, and matching is limited to 100 ms.
    /// </summary>
    private static Regex Wildcard(string pattern, bool whole = true) {
      var builder = new StringBuilder(whole ? @"\A" : "");
      for (int i = 0; i < pattern.Length; i++) {
        char c = pattern[i];
        if (c == '~' && i + 1 < pattern.Length && "*?~".Contains(pattern[i + 1])) builder.Append(Regex.Escape(pattern[++i].ToString()));
        else if (c == '*') builder.Append(".*"); else if (c == '?') builder.Append("."); else builder.Append(Regex.Escape(c.ToString()));
      }
      if (whole) builder.Append(@"\z");
      return new Regex(builder.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }
    private static bool PatternMatches(Regex pattern, string text) {
      // A match that runs past the timeout is reported as a limit error.
      try { return pattern.IsMatch(text); }
      catch (RegexMatchTimeoutException) { throw Error("#LIMIT!"); }
    }
    /// <summary>
    /// Builds the test that COUNTIF and its relatives apply to each cell. A non-text criterion
    /// tests equality with Order: 5 matches 5 and a date with that serial, but not the text "5".
    /// Error cells never match it.
    /// </summary>
    private static Func<object, bool> Criterion(object value) {
      Checked(value);
      string text = value as string;
      if (text == null) return item => !(item is FormulaError) && Compare("=", Order(item, value));
      // A leading <=, >=, <>, =, < or > is the operator and the rest is the operand. With no
      // operator it is "=", so "abc" means "=abc".
      var match = Regex.Match(text, "^(<=|>=|<>|=|<|>)"); string op = match.Success ? match.Value : "="; string operand = text.Substring(match.Length);
      // "=" alone, or an empty criterion, matches blanks and empty text; "<>" alone matches every
      // other cell.
      if (operand.Length == 0 && (op == "=" || op == "<>")) return item => ((item == null || Equals(item, "")) == (op == "="));
      double number;
      if (double.TryParse(operand, System.Globalization.NumberStyles.Float, Culture, out number) && !double.IsInfinity(number))
        return item => { if (item == null) return Compare(op, Math.Sign(0d.CompareTo(number))); if (IsNumber(item)) return Compare(op, Number(item).CompareTo(number)); double parsed; if (item is string && double.TryParse((string)item, System.Globalization.NumberStyles.Float, Culture, out parsed)) return Compare(op, parsed.CompareTo(number)); return op == "<>"; };
      bool logical;
      // bool.TryParse accepts "true" or "FALSE" in any case. Only logical cells are compared;
      // everything else satisfies only "<>".
      if (bool.TryParse(operand, out logical)) return item => !(item is bool) ? op == "<>" : Compare(op, ((bool)item).CompareTo(logical));
      // Wildcards apply only with "=" or "<>"; with other operators, * and ? are compared
      // literally.
      Regex like = (op == "=" || op == "<>") && operand.IndexOfAny(new[] { '*', '?', '~' }) >= 0 ? Wildcard(operand) : null;
      // Remaining text operands compare case-insensitively against text cells. Numbers and blanks
      // satisfy only "<>", so "<>abc" counts them.
      return item => item is string
        ? (like == null ? Compare(op, StringComparer.OrdinalIgnoreCase.Compare((string)item, operand))
          : PatternMatches(like, (string)item) == (op == "="))
        : op == "<>";
    }
    /// <summary>
    /// Implements the eight IF and IFS aggregates. COUNTIF takes a range and a criterion, and SUMIF
    /// and AVERAGEIF add an optional value range. COUNTIFS takes range/criterion pairs, while
    /// SUMIFS, AVERAGEIFS, MAXIFS and MINIFS take a value range followed by pairs.
    /// </summary>
    private static object ConditionalAggregate(string name, List<Func<object>> args) {
      bool many = name.EndsWith("IFS", StringComparison.Ordinal), counts = name.StartsWith("COUNT", StringComparison.Ordinal), average = name.StartsWith("AVERAGE", StringComparison.Ordinal);
      Arity(args, many && !counts ? 3 : 2, many ? 255 : counts ? 2 : 3);
      int criterionStart = many && !counts ? 1 : 0, criterionEnd = many ? args.Count : 2;
      // A range without a criterion is #VALUE!.
      if ((criterionEnd - criterionStart) % 2 != 0) throw Error("#VALUE!");
      var criteriaRanges = new List<FormulaArray>(); var criteria = new List<Func<object, bool>>();
      for (int i = criterionStart; i < criterionEnd; i += 2) {
        if (args[i] == null || args[i + 1] == null) throw Error("#VALUE!");
        criteriaRanges.Add(Matrix(Arg(args, i))); criteria.Add(Criterion(Arg(args, i + 1)));
      }
      // The COUNT functions count positions in the first criteria range. SUMIF without a third
      // argument adds the criteria range itself.
      FormulaArray values = counts ? criteriaRanges[0] : many ? Matrix(Arg(args, 0)) : args.Count == 3 && args[2] != null ? Matrix(Arg(args, 2)) : criteriaRanges[0];
      // Every criteria range must have the value range's exact shape; no offset or resizing is
      // applied.
      if (criteriaRanges.Any(r => r.Rows != values.Rows || r.Columns != values.Columns)) throw Error("#VALUE!");
      double sum = 0, maximum = double.NegativeInfinity, minimum = double.PositiveInfinity; bool maxIf = name == "MAXIFS", minIf = name == "MINIFS";
      int matches = 0;
      for (int r = 0; r < values.Rows; r++)
        for (int c = 0; c < values.Columns; c++) {
          bool match = true;
          // All criteria must hold at a position. They are checked in argument order, stopping at
          // the first that fails.
          for (int i = 0; i < criteria.Count && match; i++) match = criteria[i](criteriaRanges[i][r, c]);
          if (!match) continue;
          if (counts) matches++;
          else {
            // Only matching positions are read. An error there throws, and text or blanks are
            // skipped and do not count toward AVERAGEIF's divisor. With 1, 2, 3 in the range,
            // SUMIF with ">1" gives 5.
            object value = Checked(values[r, c]);
            if (IsNumber(value)) { matches++; double number = Number(value); if (maxIf) maximum = Math.Max(maximum, number); else if (minIf) minimum = Math.Min(minimum, number); else sum += number; }
          }
        }
      if (counts) return (double)matches;
      // MAXIFS and MINIFS with no matching number give 0.
      if (maxIf || minIf) return matches == 0 ? 0d : maxIf ? maximum : minimum;
      if (average && matches == 0) throw Error("#DIV/0!");
      return Finite(average ? sum / matches : sum);
    }
    /// <summary>
    /// Turns a Range into its array of values; other values pass through.
    /// </summary>
    private static object Materialize(object value) { Range range = value as Range; return range != null ? range.Read() : value; }
    /// <summary>
    /// Always returns an array, wrapping a scalar or error as a 1 x 1 array.
    /// </summary>
    private static FormulaArray Matrix(object value) { FormulaArray array = Materialize(value) as FormulaArray; return array != null ? array : new FormulaArray(1, 1) { [0, 0] = value }; }
    /// <summary>
    /// INDEX, XLOOKUP, MATCH, XMATCH, VLOOKUP and HLOOKUP. Positions come from FindMatch and are
    /// reported 1-based where the function returns a position.
    /// </summary>
    private static object Lookup(string name, List<Func<object>> args) {
      if (name == "INDEX") {
        Arity(args, 2, 3); FormulaArray array = Matrix(Arg(args, 0));
        // The column defaults to 1 for a single-column array, and otherwise to 0, meaning a whole
        // row.
        int rowIndex = Integer(Arg(args, 1)), columnIndex = Integer(Arg(args, 2, array.Columns == 1 ? 1d : 0d));
        // With two arguments, a single-row array is indexed by column: INDEX over a row holding
        // 10, 20, 30 with index 2 gives 20.
        if (args.Count == 2 && array.Rows == 1 && array.Columns > 1) { columnIndex = rowIndex; rowIndex = 1; }
        if (rowIndex < 0 || columnIndex < 0 || rowIndex > array.Rows || columnIndex > array.Columns) throw Error("#REF!");
        // Index 0 selects a whole row or column, and both 0 select the whole array.
        if (rowIndex != 0 && columnIndex != 0) return array[rowIndex - 1, columnIndex - 1] ?? 0d;
        if (rowIndex != 0) return Select(array, false, new[] { rowIndex - 1 });
        if (columnIndex != 0) return Select(array, true, new[] { columnIndex - 1 });
        return array;
      }
      if (name == "XLOOKUP") {
        Arity(args, 3, 6); object needle = Checked(Arg(args, 0)); FormulaArray lookup = Matrix(Arg(args, 1)), result = Matrix(Arg(args, 2));
        // Lookups run down a single column or across a single row; a single cell counts as a
        // column.
        bool vertical = lookup.Columns == 1;
        if ((!vertical && lookup.Rows != 1) || (vertical ? result.Rows != lookup.Rows : result.Columns != lookup.Columns)) throw Error("#VALUE!");
        // Match mode (argument 5) defaults to 0, exact, and search mode (argument 6) defaults to
        // 1, first to last.
        int found = FindMatch(needle, lookup.Values().ToArray(), Integer(Arg(args, 4, 0d)), Integer(Arg(args, 5, 1d)));
        // When nothing is found, the if-not-found argument is returned, or #N/A as a value.
        if (found < 0) return Materialize(Arg(args, 3, Error("#N/A")));
        if (!vertical) {
          // A one-row return range answers with its matching cell; a taller
          // one spills the matching column.
          if (result.Rows == 1) return result[0, found] ?? 0d;
          return Select(result, true, new[] { found });
        }
        if (result.Columns != 1) return Select(result, false, new[] { found });
        return result[found, 0] ?? 0d;
      }
      if (name == "MATCH" || name == "XMATCH") {
        Arity(args, 2, name == "MATCH" ? 3 : 4); FormulaArray lookup = Matrix(Arg(args, 1));
        if (lookup.Rows != 1 && lookup.Columns != 1) throw Error("#VALUE!");
        object needle = Checked(Arg(args, 0));
        int mode = Integer(Arg(args, 2, name == "MATCH" ? 1d : 0d));
        // MATCH's type becomes FindMatch's mode. Type 1 (largest not above) becomes -1, and -1
        // (smallest not below) becomes 1. Type 0 becomes exact, or wildcard when the needle is
        // text.
        if (name == "MATCH") { if (mode < -1 || mode > 1) throw Error("#VALUE!"); mode = mode == 0 && needle is string ? 2 : -mode; }
        int index = FindMatch(needle, lookup.Values().ToArray(), mode, Integer(Arg(args, 3, 1d)));
        return index >= 0 ? (object)(index + 1d) : Error("#N/A");
      }
      Arity(args, 3, 4); FormulaArray table = Matrix(Arg(args, 1));
      bool horizontal = name == "HLOOKUP"; int resultIndex = Integer(Arg(args, 2));
      // The result index counts from 1 within the table. 0 or less is #VALUE!, and past the last
      // column or row is #REF!.
      if (resultIndex < 1) throw Error("#VALUE!");
      if (resultIndex > (horizontal ? table.Rows : table.Columns)) throw Error("#REF!");
      object[] keys = Enumerable.Range(0, horizontal ? table.Columns : table.Rows).Select(i => horizontal ? table[0, i] : table[i, 0]).ToArray();
      object key = Checked(Arg(args, 0));
      // Keys are the table's first column, or its first row for HLOOKUP. Approximate matching, the
      // default, takes the largest key not above the value, while exact matching of text allows
      // wildcards.
      int position = FindMatch(key, keys, Truth(Arg(args, 3, true)) ? -1 : key is string ? 2 : 0, 1);
      if (position < 0) throw Error("#N/A");
      return (horizontal ? table[resultIndex - 1, position] : table[position, resultIndex - 1]) ?? 0d;
    }
    /// <summary>
    /// Returns the index in keys matched by value, or -1. Mode 0 is exact, -1 exact or next
    /// smaller, 1 exact or next larger, and 2 wildcard. Search 1 scans forward and -1 backward; 2
    /// and -2 binary-search keys sorted ascending or descending. Wildcards cannot be combined with
    /// a binary search.
    /// </summary>
    private static int FindMatch(object value, object[] keys, int mode, int search) {
      if (mode < -1 || mode > 2 || (search != 1 && search != -1 && search != 2 && search != -2) || (Math.Abs(search) == 2 && mode == 2)) throw Error("#VALUE!");
      if (Math.Abs(search) == 2) {
        int low = 0, high = keys.Length - 1, direction = Math.Sign(search);
        while (low <= high) {
          int middle = low + (high - low) / 2; int compare = Order(keys[middle], value) * direction;
          if (compare == 0) return middle;
          if (compare < 0) low = middle + 1; else high = middle - 1;
        }
        // After a miss, low points at the first key beyond value and high at the last key before
        // it. For keys 10, 20, 30 and value 25 with search 2, low is 2 and high is 1. Mode -1 then
        // gives index 1 (20), mode 1 gives index 2 (30), and mode 0 gives -1.
        int found = mode * direction < 0 ? high : low;
        return mode == 0 || found < 0 || found >= keys.Length ? -1 : found;
      }
      // Wildcards apply only to a text value; for other values, mode 2 acts as exact.
      Regex like = mode == 2 && value is string ? Wildcard((string)value) : null;
      int best = -1, step = search == -1 ? -1 : 1;
      for (int i = step == 1 ? 0 : keys.Length - 1; i >= 0 && i < keys.Length; i += step) {
        object candidate = keys[i];
        if (candidate is FormulaError) continue;
        if (like != null) { if (candidate is string && PatternMatches(like, (string)candidate)) return i; continue; }
        // In a linear scan, text never matches a number, while blanks match any kind.
        if (!SameLookupType(candidate, value)) continue;
        int compare = Order(candidate, value);
        if (compare == 0) return i;
        // best keeps the closest key on the requested side, whatever the key order. Among equal
        // keys, the first one met in scan order stays.
        if ((mode == -1 && compare < 0 && (best < 0 || Order(candidate, keys[best]) > 0)) || (mode == 1 && compare > 0 && (best < 0 || Order(candidate, keys[best]) < 0))) best = i;
      }
      return best;
    }
    private static bool SameLookupType(object a, object b) { return a == null || b == null || IsNumber(a) && IsNumber(b) || a.GetType() == b.GetType(); }

    /// <summary>
    /// Picks rows or columns by index, keeping their order and allowing repeats. Indices are read
    /// once into an array, so a lazy sequence with checks runs exactly once. No indices at all
    /// gives #CALC!.
    /// </summary>
    private static FormulaArray Select(FormulaArray input, bool byColumn, IEnumerable<int> indices) {
      var keep = indices.ToArray();
      if (keep.Length == 0) throw Error("#CALC!");
      var result = new FormulaArray(byColumn ? input.Rows : keep.Length, byColumn ? keep.Length : input.Columns);
      for (int row = 0; row < result.Rows; row++)
        for (int column = 0; column < result.Columns; column++)
          result[row, column] = input[byColumn ? row : keep[row], byColumn ? keep[column] : column];
      return result;
    }
    private static object ArrayFunction(string name, List<Func<object>> args) {
      if (name == "HSTACK" || name == "VSTACK") return StackArrays(name, args);
      if (name == "TAKE" || name == "DROP" || name == "CHOOSECOLS" || name == "CHOOSEROWS") return SliceArray(name, args);
      if (name == "SORTBY") return SortBy(args);
      if (name == "SEQUENCE") {
        // SEQUENCE fills row by row: cell (r, c) holds start + step·(r·columns + c).
        // SEQUENCE(2,3,10,5) gives 10, 15, 20 on the first row and 25, 30, 35 on the second.
        Arity(args, 1, 4); int rows = Integer(Arg(args, 0)), columns = Integer(Arg(args, 1, 1d));
        if (rows < 1 || columns < 1) throw Error("#VALUE!");
        if ((long)rows * columns > 250000) throw Error("#LIMIT!");
        var result = new FormulaArray(rows, columns); double start = Number(Arg(args, 2, 1d)), step = Number(Arg(args, 3, 1d));
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++) result[r, c] = Finite(start + step * (r * columns + c));
        return result;
      }
      // FILTER takes 2 or 3 arguments, SORT 1 to 4, TRANSPOSE exactly 1 and UNIQUE 1 to 3.
      Arity(args, name == "FILTER" ? 2 : 1, name == "SORT" ? 4 : name == "TRANSPOSE" ? 1 : 3);
      // An error as the first argument throws here rather than becoming a one-cell array.
      FormulaArray input = Matrix(Checked(Arg(args, 0)));
      if (name == "TRANSPOSE") {
        var result = new FormulaArray(input.Columns, input.Rows);
        for (int row = 0; row < input.Rows; row++) for (int column = 0; column < input.Columns; column++) result[column, row] = input[row, column];
        return result;
      }
      if (name == "FILTER") {
        FormulaArray mask = Matrix(Checked(Arg(args, 1)));
        // A single-row mask as wide as a multi-column input filters columns; any other mask must
        // be one column as tall as the input.
        bool byColumn = mask.Rows == 1 && mask.Columns == input.Columns && input.Columns > 1;
        if (!byColumn && (mask.Columns != 1 || mask.Rows != input.Rows)) throw Error("#VALUE!");
        // Each mask cell goes through Truth, so text in the mask is #VALUE!.
        var kept = Enumerable.Range(0, byColumn ? input.Columns : input.Rows).Where(i => Truth(byColumn ? mask[0, i] : mask[i, 0])).ToList();
        // If nothing is kept, the if-empty argument is returned, or #CALC!.
        return kept.Count == 0 ? Materialize(Arg(args, 2, Error("#CALC!"))) : Select(input, byColumn, kept);
      }
      if (name == "SORT") {
        // The sort index is 1-based within a row, or within a column when byColumn is set.
        // Direction is 1 for ascending or -1 for descending.
        bool byColumn = Truth(Arg(args, 3, false)); int index = Integer(Arg(args, 1, 1d)) - 1, direction = Integer(Arg(args, 2, 1d));
        if (index < 0 || index >= (byColumn ? input.Rows : input.Columns) || (direction != 1 && direction != -1)) throw Error("#VALUE!");
        object[] sortKeys = Enumerable.Range(0, byColumn ? input.Columns : input.Rows).Select(i => Checked(byColumn ? input[index, i] : input[i, index])).ToArray();
        // OrderBy is stable, so rows with equal keys keep their order. Blanks go last, and errors
        // in the key column throw.
        var indices = Enumerable.Range(0, sortKeys.Length).OrderBy(i => sortKeys[i], Comparer<object>.Create((a, b) => SortOrder(a, b, direction)));
        return Select(input, byColumn, indices);
      }
      // UNIQUE compares whole rows, or whole columns when byCol is true; once keeps only entries
      // that occur exactly once.
      bool byCol = Truth(Arg(args, 1, false)), once = Truth(Arg(args, 2, false));
      var groups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); var keys = new List<string>();
      int count = byCol ? input.Columns : input.Rows;
      for (int i = 0; i < count; i++) {
        var key = new StringBuilder(); for (int j = 0; j < (byCol ? input.Rows : input.Columns); j++) {
          object value = byCol ? input[j, i] : input[i, j]; string text = IsNumber(value) ? Number(value).ToString("R", Culture) : ScalarText(value);
          // Each element's key is a type letter, the text length, ':' and the text. The number 1
          // and the text "1" therefore differ, while "a" and "A" are equal under the
          // case-insensitive dictionary. Numbers use the round-trip "R" format.
          key.Append(value == null ? '0' : IsNumber(value) ? 'n' : value is string ? 's' : value is bool ? 'b' : 'e').Append(text.Length).Append(':').Append(text);
        }
        string row = key.ToString(); int previous; groups.TryGetValue(row, out previous); groups[row] = previous + 1; keys.Add(row);
      }
      var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // First occurrences are kept in input order: rows a, A, b give a and b, and with once only
      // b.
      return Select(input, byCol, Enumerable.Range(0, count).Where(i => (!once || groups[keys[i]] == 1) && included.Add(keys[i])));
    }
    /// <summary>
    /// Blanks sort last in both directions, because direction multiplies only the Order result.
    /// </summary>
    private static int SortOrder(object left, object right, int direction) {
      // Blanks sort last in both ascending and descending order.
      if (left == null) return right == null ? 0 : 1;
      if (right == null) return -1;
      return direction * Order(left, right);
    }
    /// <summary>
    /// SORTBY sorts rows by key arrays given in (key, optional direction) pairs. It sorts columns
    /// instead when the first key is a single row as wide as a multi-column input. The first key
    /// decides the order, and each later key breaks ties through ThenBy.
    /// </summary>
    private static object SortBy(List<Func<object>> args) {
      Arity(args, 2, 255);
      FormulaArray values = Matrix(Arg(args, 0)), byArray = Matrix(Arg(args, 1));
      bool byColumn = byArray.Rows == 1 && byArray.Columns == values.Columns && values.Columns > 1;
      int axis = byColumn ? values.Columns : values.Rows;
      IOrderedEnumerable<int> indices = null;
      for (int offset = 1; offset < args.Count; offset += 2) {
        if (args[offset] == null) throw Error("#VALUE!");
        FormulaArray key = offset == 1 ? byArray : Matrix(Arg(args, offset));
        // Every key must be one column as tall as the input, or one row as wide as it when sorting
        // columns.
        if (byColumn ? key.Rows != 1 || key.Columns != axis : key.Columns != 1 || key.Rows != axis) throw Error("#VALUE!");
        int direction = Integer(Arg(args, offset + 1, 1d));
        if (direction != 1 && direction != -1) throw Error("#VALUE!");
        object[] sortKeys = key.Values().Select(Checked).ToArray();
        Comparer<object> compare = Comparer<object>.Create((left, right) => SortOrder(left, right, direction));
        indices = indices == null ? Enumerable.Range(0, axis).OrderBy(n => sortKeys[n], compare) : indices.ThenBy(n => sortKeys[n], compare);
      }
      return Select(values, byColumn, indices);
    }

    /// <summary>
    /// HSTACK places arguments side by side and VSTACK places them one below another. The result is
    /// as tall or as wide as the largest input, shorter inputs are padded with #N/A, and omitted
    /// arguments are skipped. Stacking a two-row column 1, 2 beside 3 gives rows 1, 3 and 2, #N/A.
    /// </summary>
    private static object StackArrays(string name, List<Func<object>> args) {
      Arity(args, 1, 255);
      bool horizontal = name == "HSTACK";
      var inputs = new List<FormulaArray>(); int rows = 0, columns = 0;
      foreach (Func<object> argument in args) {
        if (argument == null) continue;
        FormulaArray array = Matrix(argument());
        rows = horizontal ? Math.Max(rows, array.Rows) : rows + array.Rows;
        columns = horizontal ? columns + array.Columns : Math.Max(columns, array.Columns);
        // The size is checked as each input is added, so an oversized stack stops before the
        // result is allocated.
        if ((long)rows * columns > 100000) throw Error("#LIMIT!");
        inputs.Add(array);
      }
      FormulaArray result = new FormulaArray(rows, columns);
      FormulaError missing = Error("#N/A");
      int offset = 0;
      foreach (FormulaArray input in inputs) {
        if (horizontal) {
          for (int r = 0; r < rows; r++)
            for (int c = 0; c < input.Columns; c++) result[r, offset + c] = r < input.Rows ? input[r, c] : missing;
          offset += input.Columns;
        } else {
          for (int r = 0; r < input.Rows; r++)
            for (int c = 0; c < columns; c++) result[offset + r, c] = c < input.Columns ? input[r, c] : missing;
          offset += input.Rows;
        }
      }
      return result;
    }
    private static object SliceArray(string name, List<Func<object>> args) {
      bool byColumn = name == "CHOOSECOLS" || name == "CHOOSEROWS";
      Arity(args, byColumn ? 2 : 1, byColumn ? 255 : 3);
      FormulaArray input = Matrix(Arg(args, 0));
      if (byColumn) {
        bool chooseColumns = name == "CHOOSECOLS";
        int length = chooseColumns ? input.Columns : input.Rows;
        // Negative indices count from the end, so -1 is the last column or row. Zero, or an index
        // past the length, gives #VALUE!; these checks run when Select enumerates the sequence.
        IEnumerable<int> indices = Enumerable.Range(1, args.Count - 1).Select(offset => {
          if (args[offset] == null) throw Error("#VALUE!");
          int selected = Integer(args[offset]()); if (selected == 0 || Math.Abs((long)selected) > length) throw Error("#VALUE!");
          return selected > 0 ? selected - 1 : length + selected;
        });
        return Select(input, chooseColumns, indices);
      }
      // TAKE and DROP need rows or columns to be given. Omitted rows or columns mean all of them
      // for TAKE and none for DROP.
      if (args.Count < 2 || (args[1] == null && (args.Count < 3 || args[2] == null))) throw Error("#VALUE!");
      bool drop = name == "DROP";
      int rows = Integer(Arg(args, 1, drop ? 0d : input.Rows));
      int columns = Integer(Arg(args, 2, drop ? 0d : input.Columns));
      // Rows are sliced first, then the columns of that result.
      input = Select(input, false, SliceIndices(input.Rows, rows, drop));
      return Select(input, true, SliceIndices(input.Columns, columns, drop));
    }
    /// <summary>
    /// For length 5: TAKE 2 keeps 0 and 1, TAKE -2 keeps 3 and 4, DROP 2 keeps 2 to 4, and DROP -2
    /// keeps 0 to 2. Counts beyond the length are clamped, and the long cast keeps
    /// Math.Abs(int.MinValue) from overflowing. An empty selection becomes #CALC! in Select.
    /// </summary>
    private static IEnumerable<int> SliceIndices(int length, int fromEdge, bool drop) {
      int count = (int)Math.Min(length, Math.Abs((long)fromEdge)), start = fromEdge >= 0 ? 0 : length - count;
      if (!drop) return Enumerable.Range(start, count);
      if (fromEdge < 0) return Enumerable.Range(0, length - count);
      return Enumerable.Range(count, length - count);
    }
    private static object LogicFunction(string name, List<Func<object>> args) {
      if (name == "CHOOSE") {
        Arity(args, 2, 255); int index = Integer(Arg(args, 0));
        // The index picks one of the following arguments, and only that one is evaluated.
        if (index < 1 || index >= args.Count) throw Error("#VALUE!");
        return Materialize(Arg(args, index));
      }
      if (name == "IFS") {
        Arity(args, 2, 254);
        // Arguments come in condition/value pairs, all present. The first true condition's value
        // is returned without evaluating the rest; if none is true, the result is #N/A.
        if (args.Count % 2 != 0 || args.Any(a => a == null)) throw Error("#VALUE!");
        for (int i = 0; i < args.Count; i += 2) if (Truth(Arg(args, i))) return Materialize(Arg(args, i + 1));
        return Error("#N/A");
      }
      if (name == "SWITCH") {
        Arity(args, 3, 254); object subject = Checked(Arg(args, 0));
        // Cases compare with Order, so text matches case-insensitively and text never equals a
        // number.
        for (int i = 1; i + 1 < args.Count; i += 2) if (Order(subject, Arg(args, i)) == 0) return Materialize(Arg(args, i + 1));
        // With an odd argument count there is no default value, so no match gives #N/A. With an
        // even count, the last argument is the default: SWITCH(3,1,"a",2,"b","z") gives "z".
        if (args.Count % 2 != 0) return Error("#N/A");
        return Materialize(Arg(args, args.Count - 1));
      }
      // XOR is true when an odd number of the non-text, non-blank values are true; if no such
      // value exists, it is #VALUE!.
      Arity(args, 1, 255); int truths = 0, used = 0;
      foreach (object value in args.Where(a => a != null).SelectMany(a => Flatten(a()))) {
        if (value == null || value is string) continue;
        if (Truth(value)) truths++; used++;
      }
      if (used == 0) throw Error("#VALUE!");
      return truths % 2 != 0;
    }
    /// <summary>
    /// Yields numbers for the statistical functions. Numbers and dates always count, logicals only
    /// when given directly, and text never; errors throw.
    /// </summary>
    private static IEnumerable<double> Numbers(IEnumerable<Func<object>> args) {
      foreach (Func<object> argument in args) {
        if (argument == null) continue;
        object value = argument();
        bool reference = argument.Target is Reference || value is Range || value is FormulaArray;
        foreach (object element in Flatten(value)) { Checked(element); if (IsNumber(element) || !reference && element is bool) yield return Number(element); }
      }
    }
    private static object Statistics(string name, List<Func<object>> args) {
      if (name == "SUMPRODUCT") {
        // SUMPRODUCT: the arrays must share one shape. Their cells are multiplied position by
        // position and the products summed, with non-numeric cells counted as 0.
        Arity(args, 1, 255); FormulaArray result = Matrix(Arg(args, 0));
        // Work is limited by cells times arguments: a 1000-cell array with 3 arguments checks 3000
        // against 2000000.
        if ((long)result.Rows * result.Columns * args.Count > 2000000) throw Error("#LIMIT!");
        var matrices = args.Skip(1).Select(a => Matrix(a == null ? null : a())).ToList();
        if (matrices.Any(a => a.Rows != result.Rows || a.Columns != result.Columns)) throw Error("#VALUE!");
        double total = 0;
        for (int r = 0; r < result.Rows; r++) for (int c = 0; c < result.Columns; c++) {
          object a = Checked(result[r, c]); double product = IsNumber(a) ? Number(a) : 0;
          foreach (FormulaArray item in matrices) { a = Checked(item[r, c]); product *= IsNumber(a) ? Number(a) : 0; }
          total += product;
        }
        return Finite(total);
      }
      if (name == "LARGE" || name == "SMALL" || name == "PERCENTILE.INC" || name == "PERCENTILE") {
        // Values are sorted ascending once for all four functions.
        Arity(args, 2, 2); List<double> values = Numbers(args.Take(1)).OrderBy(value => value).ToList();
        if (values.Count == 0) throw Error("#NUM!");
        if (name == "LARGE" || name == "SMALL") {
          int n = Integer(Arg(args, 1)); if (n < 1 || n > values.Count) throw Error("#NUM!");
          // LARGE counts from the top: for 1, 5, 3, LARGE with k = 1 is 5 and SMALL with k = 1 is
          // 1.
          return values[name == "LARGE" ? values.Count - n : n - 1];
        }
        double p = Number(Arg(args, 1)); if (p < 0 || p > 1) throw Error("#NUM!");
        // Linear interpolation between ranks: for 1, 2, 3, 4 and p 0.5, rank is 1.5, so the result
        // is 2·0.5 + 3·0.5 = 2.5.
        double rank = p * (values.Count - 1); int lower = (int)rank; double share = rank - lower;
        return Finite(values[lower] * (1 - share) + values[(int)Math.Ceiling(rank)] * share);
      }
      if (name == "RANK" || name == "RANK.EQ") {
        Arity(args, 2, 3); double number = Number(Arg(args, 0)); bool ascending = Number(Arg(args, 2, 0d)) != 0; List<double> values = Numbers(args.Skip(1).Take(1)).ToList();
        // Rank is one plus the count of values strictly above the number, or strictly below when
        // ascending, so ties share a rank. Ranking 5 among 9, 5, 5, 1 gives 2; a number not in the
        // list gives #N/A.
        int higher = 0, exact = 0; foreach (double value in values) { if (value == number) exact++; if (ascending ? value < number : value > number) higher++; }
        return exact == 0 ? Error("#N/A") : (object)(higher + 1d);
      }
      Arity(args, 1, 255);
      bool sample = name == "STDEV" || name == "STDEV.S" || name == "VAR" || name == "VAR.S";
      // Welford's algorithm keeps the two-pass accuracy without retaining
      // every aggregated number, including large multi-cell references.
      double mean = 0, squares = 0; int count = 0;
      foreach (double number in Numbers(args)) {
        count++; double difference = number - mean; mean += difference / count; squares += difference * (number - mean);
      }
      // Sample forms need two numbers; population forms need one.
      if (count < (sample ? 2 : 1)) throw Error("#DIV/0!");
      // The clamp removes tiny negative results from rounding before the square root.
      double variance = Math.Max(0, squares / (sample ? count - 1 : count)); return Finite(name.StartsWith("STDEV", StringComparison.Ordinal) ? Math.Sqrt(variance) : variance);
    }
    /// <summary>
    /// NPV divides value i (counting from 1) by (1+rate)^i, so NPV(0.1,110) is 100. FV, PV and PMT
    /// solve pv·g + pmt·annuity + fv = 0, where g = (1+rate)^periods and annuity = (g-1)/rate,
    /// times (1+rate) for payments at the start. Arguments 3 and 4 are payment and present value
    /// for FV, payment and future value for PV, and present and future value for PMT.
    /// </summary>
    private static object Finance(string name, List<Func<object>> args) {
      Arity(args, name == "NPV" ? 2 : 3, name == "NPV" ? 255 : 5);
      // A rate of -1 divides by zero in the discount; a rate below -1 is #NUM!.
      double rate = Number(Arg(args, 0)); if (rate == -1) throw Error("#DIV/0!"); if (rate < -1) throw Error("#NUM!");
      if (name == "NPV") {
        double total = 0, discount = 1; foreach (double value in Numbers(args.Skip(1))) { discount /= 1 + rate; total += value * discount; }
        return Finite(total);
      }
      double periods = Number(Arg(args, 1)), payment = Number(Arg(args, 2)), present = Number(Arg(args, 3, 0d)), paysAtStart = Number(Arg(args, 4, 0d));
      if (paysAtStart != 0 && paysAtStart != 1) throw Error("#NUM!"); if (periods < 0) throw Error("#NUM!");
      double growth = Finite(Math.Pow(1 + rate, periods));
      // At a zero rate, the annuity is just the number of periods: PMT(0,10,1000) is -100.
      double annuity = rate == 0 ? periods : (growth - 1) / rate;
      // For rates so small that growth - 1 would lose most of its digits, the first two terms of
      // the series are used instead.
      if (rate != 0 && Math.Abs(rate) * Math.Max(1, periods) < 1e-8) annuity = periods + periods * (periods - 1) * rate / 2;
      annuity *= 1 + rate * paysAtStart;
      if (name == "FV") return Finite(-present * growth - payment * annuity);
      if (name == "PV") { if (growth == 0) throw Error("#DIV/0!"); return Finite((-present - payment * annuity) / growth); }
      if (annuity == 0) throw Error("#DIV/0!"); return Finite((-payment * growth - present) / annuity);
    }
    private static object CalendarFunction(string name, List<Func<object>> args) {
      if (name == "DAYS") {
        // DAYS(end, start) subtracts the second date from the first.
        Arity(args, 2, 2); return (double)(DateValue(Arg(args, 0)) - DateValue(Arg(args, 1))).Days;
      }
      Arity(args, name == "WEEKDAY" ? 1 : 2, name == "WEEKDAY" ? 2 : 3);
      DateTime start = DateValue(Arg(args, 0));
      if (name == "WEEKDAY") {
        // Type 1 numbers Sunday 1 to Saturday 7, and type 2 numbers Monday 1 to Sunday 7. Type 3
        // numbers Monday 0 to Sunday 6, and types 11 to 17 make Monday through Sunday day 1. Other
        // types are #NUM!.
        int type = Integer(Arg(args, 1, 1d)), fromSunday = (int)start.DayOfWeek;
        if (type == 1) return fromSunday + 1d;
        if (type == 2 || type == 3) return ((fromSunday + 6) % 7) + (type == 2 ? 1d : 0d);
        if (type >= 11 && type <= 17) return ((fromSunday + 17 - type) % 7) + 1d;
        throw Error("#NUM!");
      }
      // WORKDAY shifts by whole weekdays, at most 3000000 in either direction.
      int days = Integer(Arg(args, 1)); if (Math.Abs((long)days) > 3000000) throw Error("#NUM!");
      // Whole weeks are skipped at once; weekday holidays in the span are
      // stepped over afterwards.
      var holidays = new HashSet<DateTime>(Flatten(Arg(args, 2)).Where(value => value != null).Select(DateValue).Where(day => Workday(day.DayOfWeek)));
      int sign = Math.Sign(days), count = Math.Abs(days);
      // Zero days returns the start date, even when it falls on a weekend.
      if (sign == 0) return start;
      var candidates = sign > 0 ? holidays.Where(day => day > start).OrderBy(day => day) : holidays.Where(day => day < start).OrderByDescending(day => day);
      try {
        DateTime result = AdvanceWeekdays(start, count, sign);
        // Holidays are visited in the direction of travel. Each one not beyond the current result
        // pushes the result one more weekday, which can bring later holidays into range.
        foreach (DateTime holiday in candidates) {
          if (sign > 0 ? holiday > result : holiday < result) break;
          result = AdvanceWeekdays(result, 1, sign);
        }
        if (result.Year < 1900) throw Error("#NUM!");
        return result;
      } catch (ArgumentOutOfRangeException) {
        throw Error("#NUM!");
      }
    }
    /// <summary>
    /// Moves count weekdays in direction sign. Starting on a weekend, the first step goes to the
    /// nearest weekday and uses one count, so Saturday plus 1 is Monday. After that, each 5
    /// weekdays are 7 days, so Friday plus 5 is the next Friday. The remainder is stepped one day
    /// at a time, skipping weekends.
    /// </summary>
    private static DateTime AdvanceWeekdays(DateTime date, int count, int sign) {
      if (count > 0 && !Workday(date.DayOfWeek)) { do date = date.AddDays(sign); while (!Workday(date.DayOfWeek)); count--; }
      date = date.AddDays((count / 5) * 7 * sign); count %= 5;
      while (count > 0) { date = date.AddDays(sign); if (Workday(date.DayOfWeek)) count--; }
      return date;
    }

    private static object TextFunction(string name, List<Func<object>> args) {
      // CONCAT, CONCATENATE and TEXTJOIN flatten every argument into one text. The delimiter goes
      // only between kept items, and the result is limited to 32767 characters.
      if (name == "CONCAT" || name == "CONCATENATE" || name == "TEXTJOIN") {
        bool joined = name == "TEXTJOIN"; Arity(args, joined ? 3 : 1, 255);
        string delimiter = joined ? Text(Arg(args, 0)) : "";
        bool ignoreEmpty = joined && Truth(Arg(args, 1));
        var builder = new StringBuilder();
        bool first = true;
        foreach (Func<object> item in args.Skip(joined ? 2 : 0).Where(a => a != null)) foreach (object value in Flatten(item())) {
          string text = Text(value);
          if (ignoreEmpty && text.Length == 0) continue;
          if (!first) builder.Append(delimiter); builder.Append(text);
          if (builder.Length > 32767) throw Error("#VALUE!");
          first = false;
        }
        return builder.ToString();
      }
      // MID takes 3 arguments, SUBSTITUTE 3 or 4, FIND and SEARCH 2 or 3, LEFT and RIGHT 1 or 2,
      // and the rest 1.
      int min = name == "MID" || name == "SUBSTITUTE" ? 3 : name == "FIND" || name == "SEARCH" ? 2 : 1;
      int max = name == "SUBSTITUTE" ? 4 : name == "FIND" || name == "SEARCH" ? 3 : name == "LEFT" || name == "RIGHT" ? 2 : min;
      Arity(args, min, max);
      // The first two arguments broadcast over arrays; the others are used as scalars.
      object source = Materialize(Arg(args, 0)), operand = Materialize(Arg(args, 1, 1d)), third = Arg(args, 2, 1d), fourth = Arg(args, 3);
      return Broadcast(source, operand, (value, option) => {
      string text = Text(value);
      switch (name) {
        // Only spaces are trimmed, and runs of spaces collapse to one; tabs and other whitespace
        // stay.
        case "TRIM": return Regex.Replace(text.Trim(' '), " +", " ");
        // Characters below code 32, the control characters, are removed.
        case "CLEAN": return new string(text.Where(c => c >= 32).ToArray());
        case "UPPER": return text.ToUpperInvariant(); case "LOWER": return text.ToLowerInvariant(); case "LEN": return (double)text.Length;
        // The count defaults to 1 and is clamped to the length.
        case "LEFT": case "RIGHT": { int count = Integer(option); if (count < 0) throw Error("#VALUE!"); count = Math.Min(count, text.Length); return name == "LEFT" ? text.Substring(0, count) : text.Substring(text.Length - count); }
        // Positions are 1-based: MID("abcdef",3,2) is "cd", and a start past the end gives "".
        case "MID": { int start = Integer(option), count = Integer(third); if (start < 1 || count < 0) throw Error("#VALUE!"); return start > text.Length ? "" : text.Substring(start - 1, Math.Min(count, text.Length - (start - 1))); }
        case "SUBSTITUTE": {
          string oldText = Text(option), newText = Text(third);
          if (oldText.Length == 0) return text;
          if (fourth == null) {
            // Before every occurrence is replaced, a replacement longer than its target is checked
            // against 32767 characters by counting occurrences. The check runs only when the worst
            // case could exceed that limit.
            if (newText.Length > oldText.Length && (long)text.Length * newText.Length > 32767) { int count = 0; for (int at = text.IndexOf(oldText, StringComparison.Ordinal); at >= 0; at = text.IndexOf(oldText, at + oldText.Length, StringComparison.Ordinal)) count++; if (text.Length + (long)count * (newText.Length - oldText.Length) > 32767) throw Error("#VALUE!"); }
            return text.Replace(oldText, newText);
          }
          int selected = Integer(fourth); if (selected < 1) throw Error("#VALUE!");
          // With an instance number, only that occurrence is replaced, counting left to right
          // without overlap. If the occurrence does not exist, the text is unchanged.
          int seen = 0; for (int at = text.IndexOf(oldText, StringComparison.Ordinal); at >= 0; at = text.IndexOf(oldText, at + oldText.Length, StringComparison.Ordinal)) { if (++seen == selected) { if (text.Length - oldText.Length + newText.Length > 32767) throw Error("#VALUE!"); return text.Substring(0, at) + newText + text.Substring(at + oldText.Length); } }
          return text;
        }
        case "FIND": case "SEARCH": {
          // text holds the first argument, the string sought, and within the second, the string
          // searched in. The 1-based start may be one past the end.
          string within = Text(option); int start = Integer(third) - 1;
          // FIND("b","abcb") gives 2, and with start 3 gives 4. A start of 0, or more than one
          // past the end, is #VALUE!.
          if (start < 0 || start > within.Length) throw Error("#VALUE!");
          int found;
          // SEARCH ignores case and treats *, ? and ~ as wildcards; FIND is case-sensitive and
          // literal.
          if (name == "SEARCH" && text.IndexOfAny(new[] { '*', '?', '~' }) >= 0) {
            try { var match = Wildcard(text, false).Match(within, start); found = match.Success ? match.Index : -1; }
            catch (RegexMatchTimeoutException) { throw Error("#LIMIT!"); }
          }
          else found = within.IndexOf(text, start, name == "FIND" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
          // Not found is #VALUE!; positions are 1-based.
          if (found < 0) throw Error("#VALUE!"); return (double)(found + 1);
        }
        // VALUE accepts signs, a decimal point, thousands separators, exponents and surrounding
        // spaces, so " 1,234.5 " is 1234.5. Unlike arithmetic coercion, it rejects percent and
        // date text.
        default: { double number; if (!double.TryParse(text, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowExponent, Culture, out number)) throw Error("#VALUE!"); return Finite(number); }
      }
      });
    }
    /// <summary>
    /// Math functions broadcast over their first two arguments. The second defaults to 0, which
    /// gives TRUNC zero places.
    /// </summary>
    private static object MathFunction(string name, List<Func<object>> args) {
      if (name == "PI") { Arity(args, 0, 0); return Math.PI; }
      int minimum = name == "ROUND" || name == "ROUNDUP" || name == "ROUNDDOWN" || name == "MOD" || name == "POWER" || name == "CEILING" || name == "FLOOR" ? 2 : 1;
      // TRUNC takes 1 or 2 arguments; ROUND, ROUNDUP, ROUNDDOWN, MOD, POWER, CEILING and FLOOR
      // exactly 2; the others 1.
      Arity(args, minimum, name == "TRUNC" ? 2 : minimum);
      return Broadcast(Materialize(Arg(args, 0)), Materialize(Arg(args, 1, 0d)), (left, right) => {
      double value = Number(left);
      switch (name) {
        case "ABS": return Math.Abs(value); case "INT": return Math.Floor(value); case "SIGN": return (double)Math.Sign(value); case "SQRT": return Finite(Math.Sqrt(value));
        case "POWER": return Power(value, Number(right));
        // The result takes the divisor's sign: MOD(-3,2) is -3 - 2·floor(-1.5) = 1.
        case "MOD": { double divisor = Number(right); if (divisor == 0) throw Error("#DIV/0!"); return Finite(value - divisor * Math.Floor(value / divisor)); }
        // Rounds to a multiple of significance: CEILING(2.3,0.5) is 2.5. Zero significance gives
        // 0, and a positive value with negative significance is #NUM!.
        case "FLOOR": case "CEILING": { double significance = Number(right); if (significance == 0) return 0d; if (value > 0 && significance < 0) throw Error("#NUM!"); return Finite((name == "CEILING" ? Math.Ceiling(value / significance) : Math.Floor(value / significance)) * significance); }
      }
      // ROUND, ROUNDUP, ROUNDDOWN and TRUNC end here; ROUNDDOWN and TRUNC both truncate toward
      // zero.
      int places = Integer(right); if (places > 15 || places < -308) throw Error("#NUM!");
      double exact;
      // Decimal rounding avoids binary representation errors. 2.675 is stored slightly below
      // 2.675, so scaled doubles would give 2.67, where the decimal route gives 2.68.
      if (DecimalRound(name, value, places, out exact)) return exact;
      double scale = Math.Pow(10, places), scaled = Finite(value * scale);
      // Fallback for values beyond decimal's range. In both routes ROUNDUP rounds away from zero,
      // so -1.21 to one place is -1.3.
      return Finite((name == "ROUNDUP" ? Math.Sign(scaled) * Math.Ceiling(Math.Abs(scaled)) : name == "ROUND" ? Math.Round(scaled, MidpointRounding.AwayFromZero) : Math.Truncate(scaled)) / scale);
      });
    }
    /// <summary>
    /// Rounds through decimal text of at most 15 significant digits. Returns false when the value
    /// or scale does not fit, and the caller then rounds in double.
    /// </summary>
    private static bool DecimalRound(string name, double number, int places, out double result) {
      result = 0;
      // decimal holds at most about 7.9e28, so values from 1e27 and scales past 10^27 are left to
      // the double path.
      if (Math.Abs(number) >= 1e27 || places < -27) return false;
      try {
        decimal value = decimal.Parse(number.ToString("G15", Culture), System.Globalization.NumberStyles.Float, Culture), scale = 1; for (int i = 0; i < Math.Abs(places); i++) scale *= 10;
        decimal scaled = places >= 0 ? value * scale : value / scale;
        decimal rounded = name == "ROUNDUP" ? Math.Sign(scaled) * Math.Ceiling(Math.Abs(scaled)) : name == "ROUND" ? Math.Round(scaled, 0, MidpointRounding.AwayFromZero) : Math.Truncate(scaled);
        result = (double)(places >= 0 ? rounded / scale : rounded * scale); return true;
      } catch (OverflowException) { return false; }
    }
    /// <summary>
    /// Converts to a date. A DateTime loses its time, text is accepted as yyyy-MM-dd or yyyy/M/d
    /// from 1900 on, and a number is a serial whose fraction is dropped. Other kinds, blank
    /// included, are #VALUE!; serials below 1, equal to 60 or above 2958465 are #NUM!.
    /// </summary>
    internal static DateTime DateValue(object value) {
      Checked(value); DateTime parsed;
      if (value is DateTime) return ((DateTime)value).Date;
      if (value is string && DateTime.TryParseExact((string)value, new[] { "yyyy-MM-dd", "yyyy/M/d" }, Culture, System.Globalization.DateTimeStyles.None, out parsed) && parsed.Year >= 1900) return parsed;
      if (!(value is double)) throw Error("#VALUE!"); double serial = Math.Floor((double)value);
      if (serial < 1 || serial == 60 || serial > 2958465) throw Error("#NUM!");
      // Serials above 60 are reduced by one to match the number DateSerial skips.
      return new DateTime(1899, 12, 31).AddDays(serial > 60 ? serial - 1 : serial);
    }
    private static object DateFunction(string name, List<Func<object>> args) {
      if (name == "TODAY") { Arity(args, 0, 0); return DateTime.Today; }
      if (name == "DATE") {
        // DATE: years 0 to 1899 are offset by 1900, so year 5 is 1905; a negative year or one
        // above 9999 is #NUM!.
        Arity(args, 3, 3); int year = Integer(Arg(args, 0)), month = Integer(Arg(args, 1)), day = Integer(Arg(args, 2));
        if (year < 0 || year > 9999) throw Error("#NUM!");
        if (year < 1900) year += 1900;
        // Months and days roll over through AddMonths and AddDays: month 14 is February of the
        // following year, and day 0 is the last day of the previous month. checked turns an
        // overflow of month - 1 into an OverflowException.
        try { DateTime result = new DateTime(year, 1, 1).AddMonths(checked(month - 1)).AddDays(day - 1); if (result.Year < 1900) throw Error("#NUM!"); return result; }
        catch (ArgumentOutOfRangeException) { throw Error("#NUM!"); }
        catch (OverflowException) { throw Error("#NUM!"); }
      }
      if (name == "YEAR" || name == "MONTH" || name == "DAY" || name == "DATEVALUE") {
        // DATEVALUE returns the serial; YEAR, MONTH and DAY return their part as a number.
        Arity(args, 1, 1); DateTime date = DateValue(Arg(args, 0)); return name == "DATEVALUE" ? DateSerial(date) : name == "YEAR" ? date.Year : name == "MONTH" ? date.Month : date.Day;
      }
      Arity(args, name == "DATEDIF" ? 3 : 2, name == "EDATE" || name == "EOMONTH" ? 2 : 3);
      DateTime start = DateValue(Arg(args, 0));
      if (name == "EDATE" || name == "EOMONTH") {
        // AddMonths keeps the day when it exists in the target month and otherwise uses the
        // month's last day; EOMONTH always uses the last day.
        try { DateTime shifted = start.AddMonths(Integer(Arg(args, 1))); if (shifted.Year < 1900) throw Error("#NUM!"); return name == "EDATE" ? (object)shifted : new DateTime(shifted.Year, shifted.Month, DateTime.DaysInMonth(shifted.Year, shifted.Month)); } catch (ArgumentOutOfRangeException) { throw Error("#NUM!"); }
      }
      DateTime endDate = DateValue(Arg(args, 1));
      if (name == "NETWORKDAYS") {
        // NETWORKDAYS counts weekdays including both ends, and the count is negative when the end
        // is before the start.
        int direction = start <= endDate ? 1 : -1;
        if (direction < 0) { DateTime previous = start; start = endDate; endDate = previous; }
        // Whole weeks give 5 weekdays each, and the remaining days are checked one by one. Monday
        // to the next Monday is 8 days: one week plus a Monday, so 6.
        int days = (endDate - start).Days + 1, weekdays = days / 7 * 5;
        for (int offset = 0; offset < days % 7; offset++) if (Workday((DayOfWeek)(((int)start.DayOfWeek + offset) % 7))) weekdays++;
        var holidays = new HashSet<DateTime>();
        foreach (object value in Flatten(Arg(args, 2))) {
          if (value == null) continue;
          DateTime day = DateValue(value);
          // Holidays are counted once, and only when they are weekdays within the range.
          if (day >= start && day <= endDate && Workday(day.DayOfWeek)) holidays.Add(day);
        }
        return (double)(direction * (weekdays - holidays.Count));
      }
      if (start > endDate) throw Error("#NUM!");
      // Counts complete months between the dates, one less when the end's day of month is before
      // the start's.
      int totalMonths = (endDate.Year - start.Year) * 12 + endDate.Month - start.Month - (endDate.Day < start.Day ? 1 : 0);
      // D is days, M complete months and Y complete years. YM is months beyond whole years, MD
      // days beyond whole months and YD days beyond whole years. Units are case-insensitive, and
      // any other unit is #NUM!.
      switch (Text(Arg(args, 2)).ToUpperInvariant()) {
        case "D": return (double)(endDate - start).Days; case "M": return (double)totalMonths; case "Y": return (double)(totalMonths / 12);
        case "YM": return (double)(totalMonths % 12);
        case "MD": return (double)(endDate - start.AddMonths(totalMonths)).Days;
        case "YD": return (double)(endDate - start.AddYears(totalMonths / 12)).Days;
        default: throw Error("#NUM!");
      }
    }
    /// <summary>
    /// Monday to Friday count as workdays.
    /// </summary>
    private static bool Workday(DayOfWeek day) { return day != DayOfWeek.Saturday && day != DayOfWeek.Sunday; }
    /// <summary>
    /// A rectangle of cells, read lazily. The corners are normalised, so they may be given in
    /// either order.
    /// </summary>
    private sealed class Range {
      private readonly Calculator calculator; private readonly Sheet sheet; private readonly int top, left, rows, columns;
      public Range(Calculator calculator, Sheet sheet, int start, int end) {
        this.calculator = calculator; this.sheet = sheet;
        top = Math.Min(start / Book.Columns, end / Book.Columns); left = Math.Min(start % Book.Columns, end % Book.Columns);
        rows = Math.Abs(start / Book.Columns - end / Book.Columns) + 1; columns = Math.Abs(start % Book.Columns - end % Book.Columns) + 1;
      }
      /// <summary>
      /// Values for SUBTOTAL. The read is limited to 100000 cells, and the rectangle is recorded as
      /// an input of the reading formula. Every visible cell is marked seen, even when skipped, so
      /// an edit to it is detected.
      /// </summary>
      public IEnumerable<object> VisibleValues() {
        if ((long)rows * columns > 100000) throw Error("#LIMIT!");
        // Filtered rows and nested SUBTOTAL formulas are skipped.
        calculator.RecordRange(sheet, top, left, rows, columns);
        for (int row = top; row < top + rows; row++) {
          if (sheet.FilteredRows.Contains(row)) continue;
          for (int column = left; column < left + columns; column++) {
            int key = Book.Key(row, column); calculator.Seen(sheet, key);
            if (!SubtotalFormula.IsMatch(sheet.Read(key).Text)) yield return First(calculator.Resolve(sheet, key));
          }
        }
      }
      public int CellCount { get { return rows * columns; } }
      /// <summary>
      /// Reads each cell through Resolve, bypassing the range cache, so each cell is recorded as a
      /// direct input of the reading formula.
      /// </summary>
      public IEnumerable<object> ReadForAggregate() {
        for (int row = top; row < top + rows; row++)
          for (int column = left; column < left + columns; column++)
            yield return First(calculator.Resolve(sheet, Book.Key(row, column)));
      }
      public FormulaArray Read() {
        // Small ranges, and reads while an input observer is attached, are not reused.
        bool canReuse = calculator.ObserveFormulaInput == null && !((long)rows * columns < 64);
        var reuseKey = Tuple.Create(sheet, top, left, rows, columns);
        // The range is recorded on every read, a cache hit included, so each formula reading it
        // gets its own dependency.
        calculator.RecordRange(sheet, top, left, rows, columns);
        FormulaArray cached;
        if (canReuse && calculator.ranges.TryGetValue(reuseKey, out cached)) return cached;
        // Per-cell dependencies of the reading formula are suppressed while the range is read; the
        // range dependency recorded above covers the cells.
        calculator.SuppressCellDependencies(true);
        try { return ReadUncached(canReuse, reuseKey); } finally { calculator.SuppressCellDependencies(false); }
      }
      private FormulaArray ReadUncached(bool reusable, Tuple<Sheet,int,int,int,int> identity) {
        // depthFailures taken before the read shows whether any cell in it hit the nesting limit.
        int before = calculator.depthFailures;
        var array = new FormulaArray(rows, columns); bool unstable = false;
        for (int r = 0; r < rows; r++) for (int c = 0; c < columns; c++) { object value = First(calculator.Resolve(sheet, Book.Key(top + r, left + c))); FormulaError error = value as FormulaError; if (error != null && (error.Message == "#CYCLE!" || error.Message == "#LIMIT!")) unstable = true; array[r, c] = value; }
        // Ranges holding cycle or depth errors are not reused, and the
        // total number of reused cells is bounded.
        if (reusable && !unstable && before == calculator.depthFailures && calculator.rangeCells + array.Rows * array.Columns <= 2000000) { calculator.ranges[identity] = array; calculator.rangeCells += array.Rows * array.Columns; }
        return array;
      }
    }
    /// <summary>
    /// Wraps a single-cell reference. The Parser returns its Read method as the argument closure,
    /// so a function can recognise such an argument by the delegate's Target. When set, AsRange
    /// gives the cell as a one-cell Range.
    /// </summary>
    private sealed class Reference {
      private readonly Func<object> resolver;
      public readonly Func<Range> AsRange;
      public Reference(Func<object> resolver, Func<Range> asRange = null) { this.resolver = resolver; AsRange = asRange; }
      public object Read() { return resolver(); }
    }

    /// <summary>
    /// Recursive descent parser that turns formula text into closures in one pass. Nothing is
    /// evaluated until the closures run, and an argument can run many times or never. The variables
    /// dictionary holds LET bindings while those closures run.
    /// </summary>
    private sealed class Parser {
      /// <summary>
      /// Alternatives are tried in order at the current position (\G): error literals, numbers,
      /// Name[Column] table references and names, which may contain $ and '.'. Then come quoted
      /// sheet names, double-quoted strings with doubled quotes inside, and symbols, where
      /// two-character comparisons come before single characters.
      /// </summary>
      private static readonly Regex Token = new Regex(
        @"\G\s*(?:(?<error>\#(?:REF!|N/A|VALUE!|DIV/0!|NAME\?|NUM!|NULL!|SPILL!|CALC!))|(?<number>(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[Ee][+-]?[0-9]+)?)|(?<table>[A-Za-z_][A-Za-z0-9_.]*\[[^\[\]\r\n]+\])|(?<name>\$?[A-Za-z_][A-Za-z0-9_.\$]*)|(?<sheet>'(?:[^']|'')*')|(?<str>""(?:[^""]|"""")*"")|(?<symbol><=|>=|<>|[+*/^():,!=%&#<>\-]))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      private static readonly string[] TokenKinds = { "error", "number", "table", "name", "sheet", "str", "symbol" };
      private readonly Calculator calculator; private readonly Sheet current;
      private readonly string source; private int index; private int depth; private int tokens; private string token; private string kind;

      public Parser(Calculator calculator, Sheet sheet, string source) {
        this.calculator = calculator; current = sheet; this.source = source.Trim();
        // Formula length and token count are bounded.
        if (source.Length > 8192) throw Error("#LIMIT!"); Next();
      }
      /// <summary>
      /// Advances one token, at most 2048 per formula; at the end, token and kind become "". Text
      /// that no alternative matches is #FORMULA!.
      /// </summary>
      private void Next() {
        if (++tokens > 2048) throw Error("#LIMIT!");
        if (index == source.Length) { token = ""; kind = ""; return; }
        Match match = Token.Match(source, index); if (!match.Success) throw Error("#FORMULA!"); index += match.Length;
        foreach (string candidate in TokenKinds)
          if (match.Groups[candidate].Success) { token = match.Groups[candidate].Value; kind = candidate; return; }
      }
      private bool Take(string symbol) { if (kind == "symbol" && token == symbol) { Next(); return true; } return false; }
      private void Require(string symbol) { if (!Take(symbol)) throw Error("#FORMULA!"); }
      /// <summary>
      /// Parses the whole text and rejects leftover tokens, then evaluates once. An error result is
      /// thrown, and a Range result is read into an array.
      /// </summary>
      public object Parse() { var expression = Expression(0); if (token.Length != 0) throw Error("#FORMULA!"); return Materialize(Checked(expression())); }

      /// <summary>
      /// Precedence climbing that binds operators at or above minimum: comparisons 1, &amp; 2, +
      /// and - 3, * and / 4, ^ 5. The right operand is parsed one level higher, so operators of one
      /// level group to the left: 1-2-3 is -4 and 2^3^2 is 64.
      /// </summary>
      private Func<object> Expression(int minimum) {
        // Nesting is limited to 100 levels of subexpression.
        if (++depth > 100) throw Error("#LIMIT!");
        bool negative = token == "-";
        Func<object> head;
        if (Take("+") || Take("-")) {
          // A sign binds tighter than every binary operator.
          Func<object> operand = Expression(7);
          head = () => Broadcast(Materialize(operand()), null, (value, unused) => ArithmeticNumber(value) * (negative ? -1 : 1));
        }
        else head = Atom();
        List<Func<object, object>> tail = null;
        while (kind == "symbol") {
          // A trailing percent divides the value on its left by 100.
          Func<object, object> operation;
          // Percent applies at any level up to 6, so 2^50% parses as 2^(0.5).
          if (minimum <= 6 && Take("%")) operation = left => Broadcast(Materialize(left), null, (value, unused) => ArithmeticNumber(value) / 100);
          else {
          string op = token; int precedence = Precedence(op);
          // Tokens that are not operators, such as ',' or ')', have precedence 0 and end the
          // expression for the caller.
          if (precedence == 0 || precedence < minimum) break; Next();
          Func<object> right = Expression(precedence + 1);
          // A left error is raised before the right operand runs, so the leftmost error wins.
          operation = left => calculator.FormulaStep(op, Broadcast(Checked(Materialize(left)), Materialize(right()), (a, b) => Operation(op, a, b)));
          }
          if (tail == null) tail = new List<Func<object, object>>();
          tail.Add(operation);
        }
        depth--;
        // A lone reference is returned as is, keeping the Reference target that SUBTOTAL and the
        // aggregates inspect; other expressions are wrapped in GuardExpression.
        if (tail == null) return head.Target is Reference ? head : (Func<object>)(() => calculator.GuardExpression(head));
        // Operators apply left to right to the running value.
        return () => calculator.GuardExpression(() => { object value = head(); foreach (Func<object, object> operation in tail) value = operation(value); return value; });
      }
      private static int Precedence(string op) {
        switch (op) { case "=": case "<>": case "<": case ">": case "<=": case ">=": return 1; case "&": return 2; case "+": case "-": return 3; case "*": case "/": return 4; case "^": return 5; default: return 0; }
      }
      private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// Parses LET(name, value, ..., body) after the opening parenthesis. The returned closure
      /// binds each name in order, so later values can use earlier names, and then evaluates the
      /// body.
      /// </summary>
      private Func<object> Let() {
        var names = new List<string>(); var expressions = new List<Func<object>>();
        do {
          if (kind != "name" || !SheetObject.ValidFormulaName(token)) throw Error("#NAME?");
          names.Add(token); Next(); Require(",");
          expressions.Add(Expression(0)); Require(",");
          // Another name/value pair follows only when a name is followed by a comma.
          int mark = index; int markTokens = tokens; string markToken = token; string markKind = kind;
          if (kind != "name") break;
          Next();
          bool morePairs = token == ",";
          index = mark; tokens = markTokens; token = markToken; kind = markKind;
          if (!morePairs) break;
        } while (true);
        Func<object> body = Expression(0); Require(")");
        return () => {
          // Bindings are restored after the body runs, so names from an inner LET do not stay
          // visible to the outer formula.
          var saved = new Dictionary<string, object>(variables, StringComparer.OrdinalIgnoreCase);
          try { for (int i = 0; i < names.Count; i++) variables[names[i]] = expressions[i](); return body(); }
          finally { variables.Clear(); foreach (KeyValuePair<string, object> value in saved) variables.Add(value.Key, value.Value); }
        };
      }

      /// <summary>
      /// Resolves a workbook object name, or Name[Header] for a table column. A plain name gives
      /// the single cell's value or a Range over the object. A header must match exactly one cell
      /// in the object's first row, ignoring case, and yields the cells below it down to the last
      /// row. Failures return #REF! or #NAME? as values.
      /// </summary>
      private object ResolveObject(string reference) {
        int bracket = reference.IndexOf('[');
        string objectName = bracket < 0 ? reference : reference.Substring(0, bracket);
        foreach (Sheet sheet in calculator.book.Sheets)
          foreach (SheetObject item in sheet.Objects) {
            if (!item.HasFormulaName || !string.Equals(objectName, item.Name, StringComparison.OrdinalIgnoreCase)) continue;
            if (bracket < 0) return item.Start == item.End ? First(calculator.Resolve(sheet, item.Start)) : new Range(calculator, sheet, item.Start, item.End);
            if (item.Kind != SheetObjectKind.Table) return Error("#REF!");
            string wanted = reference.Substring(bracket + 1, reference.Length - bracket - 2); int match = -1;
            for (int c = item.Start % Book.Columns; c <= item.End % Book.Columns; c++) {
              object header = First(calculator.Resolve(sheet, Book.Key(item.Start / Book.Columns, c)));
              if (string.Equals(wanted, ScalarText(header), StringComparison.OrdinalIgnoreCase)) { if (match >= 0) return Error("#REF!"); match = c; }
            }
            if (match < 0) return Error("#REF!");
            return new Range(calculator, sheet, Book.Key(item.Start / Book.Columns + 1, match), Book.Key(item.End / Book.Columns, match));
          }
        return Error("#NAME?");
      }

      private Func<object> Atom() {
        if (Take("(")) { Func<object> grouped = Expression(0); Require(")"); return grouped; }
        string tokenText = token, tokenKind = kind;
        if (tokenKind == "") throw Error("#FORMULA!"); Next();
        if (tokenKind == "error") return () => Error(tokenText.ToUpperInvariant());
        if (tokenKind == "number") {
          double number; if (!double.TryParse(tokenText, System.Globalization.NumberStyles.Float, Culture, out number)) return () => Error("#NUM!");
          return () => Finite(number);
        }
        // The outer quotes are removed and doubled quotes become one, so "say ""hi""" is say "hi".
        if (tokenKind == "str") { string text = tokenText.Substring(1, tokenText.Length - 2).Replace("\"\"", "\""); return () => text; }
        if (tokenKind == "table") return () => ResolveObject(tokenText);
        if (tokenKind != "name" && tokenKind != "sheet") throw Error("#FORMULA!");
        if (tokenKind == "name" && Take("(")) {
          if (string.Equals(tokenText, "LET", StringComparison.OrdinalIgnoreCase) || string.Equals(tokenText, "_xlfn.LET", StringComparison.OrdinalIgnoreCase)) return Let();
          // An empty argument position, as in F(1,,3), becomes null so Arg can supply the default;
          // "F()" has no arguments.
          var args = new List<Func<object>>(); if (!Take(")")) { do args.Add(token == "," || token == ")" ? null : Expression(0)); while (Take(",")); Require(")"); }
          // Names are upper-cased and stripped of _xlfn. and _xlws. prefixes, so "_xlfn.XLOOKUP"
          // reaches XLOOKUP.
          string function = tokenText.ToUpperInvariant().Replace("_XLFN.", "").Replace("_XLWS.", ""); return () => calculator.FormulaStep(function, Function(function, args));
        }
        string sheetName = null;
        // A sheet prefix uses the quoted or plain name before '!', with doubled apostrophes
        // undone; the following token is the address.
        if (Take("!")) { sheetName = tokenKind == "sheet" ? tokenText.Substring(1, tokenText.Length - 2).Replace("''", "'") : tokenText; tokenText = token; Next(); }
        else if (tokenKind == "name") {
          // Bare TRUE and FALSE are logical constants.
          if (string.Equals(tokenText, "TRUE", StringComparison.OrdinalIgnoreCase)) return () => true;
          if (string.Equals(tokenText, "FALSE", StringComparison.OrdinalIgnoreCase)) return () => false;
        }
        // A token shaped like a cell address, or starting with '#', fails as #REF! if
        // Book.TryAddress rejects it; any other unknown name fails as #NAME?.
        string failure = tokenText.StartsWith("#") || Regex.IsMatch(tokenText, @"^\$?[A-Za-z]+\$?[0-9]+$") ? "#REF!" : "#NAME?";
        int key; bool valid = Book.TryAddress(tokenText, out key);
        // A trailing '#' asks for the whole array spilled from that cell; ':' introduces the other
        // corner of a range.
        bool spilled = Take("#"); int end = -1;
        if (!spilled && Take(":")) { if (!Book.TryAddress(token, out end)) valid = false; Next(); }
        Func<object> resolver = () => {
          // A name that is not an address is looked up as a workbook object, except when it is
          // qualified by a sheet or used with '#' or ':'.
          if (!valid) return sheetName != null || spilled || end >= 0 || failure != "#NAME?" ? Error(failure) : ResolveObject(tokenText);
          // The sheet is looked up each time the reference is evaluated, so a missing sheet gives
          // #REF! only when the reference runs.
          Sheet sheet = sheetName == null ? current : calculator.book.Find(sheetName);
          if (sheet == null) return Error("#REF!");
          if (end >= 0) return new Range(calculator, sheet, key, end);
          object raw = calculator.Resolve(sheet, key);
          if (!spilled) return First(raw);
          // A spill reference to a cell without an array result gives that cell's error, or #REF!
          // when the cell holds no error.
          if (!(raw is FormulaArray)) return raw is FormulaError ? raw : Error("#REF!");
          return raw;
        };
        // Single-cell references become Reference.Read delegates, which lets callers reach AsRange
        // through the delegate's Target. An unqualified name that is not an address is first
        // looked up as a LET variable. Ranges and spill references return the plain resolver.
        return !spilled && end < 0 ? (Func<object>)new Reference(() => { object local; return sheetName == null && !valid && variables.TryGetValue(tokenText, out local) ? local : resolver(); }, valid ? () => { Sheet sheet = sheetName == null ? current : calculator.book.Find(sheetName); if (sheet == null) throw Error("#REF!"); return new Range(calculator, sheet, key, key); } : (Func<Range>)null).Read : resolver;
      }
    }
  }
}
