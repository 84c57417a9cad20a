/*
 * Checks a spreadsheet formula engine by writing cell text into a Book, building a Calculator over
 * it and comparing the strings that Display returns with expected results. Most theories go
 * through Show, which builds a fresh book from the fixed Data cells for each formula, so no case
 * can affect another. The facts build their own sheets to cover cross-sheet and structured
 * references, spill placement, refresh after edits, cancellation, cycles, formula normalization
 * and reference moving. FormulaAuditTests runs the FormulaAudit method on a window through
 * WindowFixture and checks the German report text it produces.
 */
using System;
using System.Linq;
using Xunit;
using static wellavel.Tests.WindowFixture;

namespace wellavel.Tests
{
    /// <summary>
    /// Each theory row is one formula and the exact display string it must produce, so numbers are
    /// compared as formatted text, not as values.
    /// </summary>
    public sealed class FormulaTests
    {
        // A1:A4 numbers, B1:B4 text, D1 an error, E1:F3 a sorted lookup table, G1 a holiday.
        static readonly string[] Data = { "A1=10", "A2=20", "A3=20", "A4=30", "B1=Nord", "B2=Süd", "B3=Nord", "B4=West", "D1==1/0", "D2=x", "E1=1", "E2=5", "E3=10", "F1=x", "F2=y", "F3=z", "G1=2024-01-03" };

        /// <summary>
        /// Each entry is split at its first '=' only. "D1==1/0" therefore writes the text "=1/0"
        /// into D1, which makes it a formula. An entry with no '=' gives IndexOf -1, and Substring
        /// then throws.
        /// </summary>
        static void Fill(Sheet sheet, params string[] cells) { foreach (var cell in cells) { int at = cell.IndexOf('='); sheet.Write(Key(cell.Substring(0, at)), new Cell { Text = cell.Substring(at + 1) }); } }
        /// <summary>
        /// The formula goes into J20, which lies outside every range the theories read, so it never
        /// counts itself. A new Book and Calculator per call keeps the cases independent.
        /// </summary>
        static string Show(string formula) { var book = new Book(); Fill(book.Sheets[0], Data); Fill(book.Sheets[0], "J20=" + formula); return new Calculator(book).Display(book.Sheets[0], Key("J20")); }

        /// <summary>
        /// Worked sum: A1:A4 gives 80, the text in B1:B4 adds nothing, the literal "5" adds 5 and
        /// TRUE adds 1, so 86. COUNTA(A1:D4) counts 4 numbers, 4 texts, the D1 error and D2, giving
        /// 10. SUMPRODUCT gives 10*20+20*30=800.
        /// </summary>
        [Theory]
        [InlineData("=SUM(A1:B4,\"5\",TRUE)", "86")] [InlineData("=SUM(1,\"x\")", "#VALUE!")] [InlineData("=AVERAGE(A1:A4)", "20")]
        [InlineData("=COUNT(A1:D4)", "4")] [InlineData("=COUNTA(A1:D4)", "10")] [InlineData("=COUNTBLANK(A1:C4)", "4")]
        [InlineData("=MIN(A1:A4)", "10")] [InlineData("=MAX(B1:B4)", "0")] [InlineData("=MEDIAN(1,2,3,4)", "2.5")] [InlineData("=PRODUCT(2,3,4)", "24")]
        [InlineData("=ABS(-3)", "3")] [InlineData("=SIGN(-4)", "-1")] [InlineData("=SQRT(-1)", "#NUM!")] [InlineData("=PI()", "3.14159265358979")]
        [InlineData("=POWER(2,10)", "1024")] [InlineData("=INT(-2.5)", "-3")] [InlineData("=TRUNC(-2.79,1)", "-2.7")] [InlineData("=MOD(-3,2)", "1")]
        [InlineData("=ROUND(2.675,2)", "2.68")] [InlineData("=ROUND(1234.5,-2)", "1200")] [InlineData("=ROUNDUP(-2.01,0)", "-3")] [InlineData("=ROUNDDOWN(-2.57,1)", "-2.5")]
        [InlineData("=CEILING(2.3,0.5)", "2.5")] [InlineData("=FLOOR(-2.5,-2)", "-2")] [InlineData("=SUMPRODUCT(A1:A2,A3:A4)", "800")] [InlineData("=SUBTOTAL(101,A1:A4)", "20")]
        public void MathAndCounting(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// Traces: SUMIF Nord adds A1 and A3, 10+20=30. COUNTIF "&gt;Süd" matches only West. SUMIFS
        /// Nord with &gt;10 keeps only A3, 20. IFNA passes #DIV/0! through because only #N/A is
        /// caught. LET shadows an outer name inside a nested LET, and a cell address cannot be a
        /// LET name.
        /// </summary>
        [Theory]
        [InlineData("=IF(A1>15,\"hi\",\"lo\")", "lo")] [InlineData("=IF(FALSE,1)", "FALSE")] [InlineData("=IFERROR(1/0,\"x\")", "x")] [InlineData("=IFNA(1/0,\"y\")", "#DIV/0!")]
        [InlineData("=IFS(A1>15,\"a\",A4>15,\"b\")", "b")] [InlineData("=IFS(FALSE,1)", "#N/A")] [InlineData("=SWITCH(B2,\"Nord\",1,\"Süd\",2,0)", "2")] [InlineData("=SWITCH(9,1,\"a\")", "#N/A")]
        [InlineData("=CHOOSE(2,\"a\",\"b\")", "b")] [InlineData("=CHOOSE(3,\"a\",\"b\")", "#VALUE!")] [InlineData("=AND(A1:A4)", "TRUE")] [InlineData("=OR(B1:B4)", "#VALUE!")]
        [InlineData("=XOR(TRUE,TRUE,TRUE)", "TRUE")] [InlineData("=NOT(0)", "TRUE")] [InlineData("=ISBLANK(C1)", "TRUE")] [InlineData("=ISNUMBER(B1)", "FALSE")]
        [InlineData("=ISTEXT(B1)", "TRUE")] [InlineData("=ISLOGICAL(TRUE())", "TRUE")] [InlineData("=ISERROR(D1)", "TRUE")] [InlineData("=ISNA(NA())", "TRUE")]
        [InlineData("=LET(x,2,y,x*3,x+y)", "8")] [InlineData("=LET(a,1,LET(a,2,a)+a)", "3")] [InlineData("=LET(A1,2,A1)", "#NAME?")]
        [InlineData("=SUMIF(B1:B4,\"Nord\",A1:A4)", "30")] [InlineData("=SUMIF(A1:A4,\">15\")", "70")] [InlineData("=COUNTIF(B1:B4,\"N*\")", "2")]
        [InlineData("=COUNTIF(B1:B4,\"<>Nord\")", "2")] [InlineData("=COUNTIF(B1:B4,\">Süd\")", "1")] [InlineData("=COUNTIF(C1:C4,\"\")", "4")]
        [InlineData("=AVERAGEIF(B1:B4,\"Nord\",A1:A4)", "15")] [InlineData("=SUMIFS(A1:A4,B1:B4,\"Nord\",A1:A4,\">10\")", "20")] [InlineData("=COUNTIFS(B1:B4,\"Nord\",A1:A4,\"<15\")", "1")]
        [InlineData("=AVERAGEIFS(A1:A4,B1:B4,\"Ost\")", "#DIV/0!")] [InlineData("=MAXIFS(A1:A4,B1:B4,\"Nord\")", "20")] [InlineData("=MINIFS(A1:A4,B1:B4,\"Ost\")", "0")]
        public void ConditionsAndLogic(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// Approximate VLOOKUP(7) takes the largest key not above 7, which is 5 in E2, so "y".
        /// XLOOKUP with search mode -1 scans from the end and finds B3, so A3=20. XMATCH(6) with
        /// mode -1 returns the 5 at position 2, and with mode 1 returns the 10 at position 3.
        /// </summary>
        [Theory]
        [InlineData("=VLOOKUP(7,E1:F3,2)", "y")] [InlineData("=VLOOKUP(7,E1:F3,2,FALSE)", "#N/A")] [InlineData("=VLOOKUP(0,E1:F3,2)", "#N/A")] [InlineData("=VLOOKUP(7,E1:F3,3)", "#REF!")]
        [InlineData("=HLOOKUP(5,TRANSPOSE(E1:F3),2,FALSE)", "y")] [InlineData("=INDEX(E1:F3,3,2)", "z")] [InlineData("=INDEX(E1:F3,4,1)", "#REF!")] [InlineData("=INDEX(E1:F3,0,2)", "x")]
        [InlineData("=MATCH(7,E1:E3)", "2")] [InlineData("=MATCH(\"S*\",B1:B4,0)", "2")] [InlineData("=MATCH(\"Ost\",B1:B4,0)", "#N/A")]
        [InlineData("=XLOOKUP(\"Nord\",B1:B4,A1:A4,,0,-1)", "20")] [InlineData("=XLOOKUP(\"Ost\",B1:B4,A1:A4,\"none\")", "none")] [InlineData("=XLOOKUP(7,E1:E3,F1:F3,,1)", "z")]
        [InlineData("=XMATCH(6,E1:E3,-1,2)", "2")] [InlineData("=XMATCH(6,E1:E3,1,2)", "3")] [InlineData("=XMATCH(\"S*\",B1:B4,2,2)", "#VALUE!")]
        public void Lookups(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// In the TEXTSPLIT case, row "a,b" and row "c" make a 2×2 result. The missing cell comes
        /// back as #N/A, and IFNA turns it into "-".
        /// </summary>
        [Theory]
        [InlineData("=CONCAT(\"a\",A1)", "a10")] [InlineData("=CONCATENATE(\"x\",\"y\")", "xy")] [InlineData("=TEXTJOIN(\"-\",TRUE,\"a\",\"\",\"b\")", "a-b")] [InlineData("=TEXTJOIN(\",\",FALSE,B1:B2)", "Nord,Süd")]
        [InlineData("=FIND(\"b\",\"abcb\",3)", "4")] [InlineData("=FIND(\"B\",\"abc\")", "#VALUE!")] [InlineData("=SEARCH(\"C?\",\"abcd\")", "3")]
        [InlineData("=LEFT(\"hello\",2)", "he")] [InlineData("=RIGHT(\"hello\",3)", "llo")] [InlineData("=MID(\"hello\",2,3)", "ell")] [InlineData("=MID(\"hello\",9,3)", "")]
        [InlineData("=LEN(B2)", "3")] [InlineData("=LOWER(\"AbC\")", "abc")] [InlineData("=UPPER(\"AbC\")", "ABC")] [InlineData("=TRIM(\"  a   b  \")", "a b")] [InlineData("=CLEAN(\"a\u0007b\")", "ab")]
        [InlineData("=SUBSTITUTE(\"a-b-c\",\"-\",\"+\")", "a+b+c")] [InlineData("=SUBSTITUTE(\"a-b-c\",\"-\",\"+\",2)", "a-b+c")] [InlineData("=VALUE(\"1,234.5\")", "1234.5")] [InlineData("=VALUE(\"abc\")", "#VALUE!")]
        [InlineData("=TEXT(0.5,\"0%\")", "50%")] [InlineData("=TEXT(1234.5,\"#,##0.00\")", "1,234.50")] [InlineData("=TEXT(DATE(2024,3,5),\"TT.MM.JJJJ\")", "05.03.2024")] [InlineData("=TEXT(1,\"abc\")", "#VALUE!")] [InlineData("=TEXT(DATE(2024,3,5),\"T\")", "5")]
        [InlineData("=TEXTBEFORE(\"a-b-c\",\"-\",-1)", "a-b")] [InlineData("=TEXTAFTER(\"a-b-c\",\"-\",-1)", "c")] [InlineData("=TEXTBEFORE(\"abc\",\"-\")", "#N/A")]
        [InlineData("=TEXTJOIN(\"|\",FALSE,IFNA(TEXTSPLIT(\"a,b;c\",\",\",\";\"),\"-\"))", "a|b|c|-")]
        public void Text(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// NETWORKDAYS from 1 to 8 January counts six weekdays, and G1 (3 January) is dropped as a
        /// holiday, giving 5. WORKDAY from 2 January skips that holiday and lands on 4 January.
        /// Reversed arguments give a negative count.
        /// </summary>
        [Theory]
        [InlineData("=DATE(2024,14,1)", "2025-02-01")] [InlineData("=DATE(2024,3,0)", "2024-02-29")] [InlineData("=DATE(24,1,1)", "1924-01-01")] [InlineData("=DATEVALUE(\"1900-03-01\")", "61")]
        [InlineData("=YEAR(45292)", "2024")] [InlineData("=MONTH(\"2024/7/4\")", "7")] [InlineData("=DAY(G1)", "3")] [InlineData("=DAYS(DATE(2024,3,1),DATE(2024,2,1))", "29")]
        [InlineData("=DATEDIF(DATE(2020,1,15),DATE(2024,3,10),\"M\")", "49")] [InlineData("=DATEDIF(DATE(2020,1,15),DATE(2024,3,10),\"MD\")", "24")]
        [InlineData("=DATEDIF(DATE(2020,1,15),DATE(2024,3,10),\"YD\")", "55")] [InlineData("=DATEDIF(DATE(2024,3,10),DATE(2020,1,15),\"D\")", "#NUM!")]
        [InlineData("=EDATE(DATE(2024,1,31),1)", "2024-02-29")] [InlineData("=EOMONTH(DATE(2024,1,15),-1)", "2023-12-31")]
        [InlineData("=NETWORKDAYS(DATE(2024,1,8),DATE(2024,1,1))", "-6")] [InlineData("=NETWORKDAYS(DATE(2024,1,1),DATE(2024,1,8),G1)", "5")]
        [InlineData("=WEEKDAY(DATE(2024,1,7))", "1")] [InlineData("=WEEKDAY(DATE(2024,1,7),2)", "7")] [InlineData("=WEEKDAY(DATE(2024,1,9),13)", "7")] [InlineData("=WEEKDAY(DATE(2024,1,9),5)", "#NUM!")]
        [InlineData("=WORKDAY(DATE(2024,1,6),-1)", "2024-01-05")] [InlineData("=WORKDAY(DATE(2024,1,1),10)", "2024-01-15")] [InlineData("=WORKDAY(DATE(2024,1,2),1,G1)", "2024-01-04")]
        [InlineData("=TODAY()>DATE(2024,1,1)", "TRUE")] [InlineData("=G1+1", "45295")]
        public void Dates(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// SORT is expected to keep the input order for equal keys, so 20 Süd (row 2) comes before
        /// 20 Nord (row 3). SORTBY breaks the 20 tie by the ascending second key instead. HSTACK
        /// pads the shorter column with #N/A. In the IFERROR sum, -0.1+0+0+0.1 gives 0.
        /// </summary>
        [Theory]
        [InlineData("=TEXTJOIN(\",\",FALSE,SEQUENCE(2,3,0,2))", "0,2,4,6,8,10")] [InlineData("=INDEX(TRANSPOSE(SEQUENCE(1,3)),3,1)", "3")] [InlineData("=SEQUENCE(0)", "#VALUE!")]
        [InlineData("=TEXTJOIN(\",\",FALSE,SORT(A1:B4,1,-1))", "30,West,20,Süd,20,Nord,10,Nord")] [InlineData("=TEXTJOIN(\",\",FALSE,SORTBY(B1:B4,A1:A4,-1,B1:B4,1))", "West,Nord,Süd,Nord")]
        [InlineData("=TEXTJOIN(\",\",FALSE,UNIQUE(B1:B4))", "Nord,Süd,West")] [InlineData("=TEXTJOIN(\",\",FALSE,UNIQUE(B1:B4,,TRUE))", "Süd,West")]
        [InlineData("=TEXTJOIN(\",\",FALSE,FILTER(B1:B4,A1:A4>15))", "Süd,Nord,West")] [InlineData("=FILTER(B1:B4,A1:A4>99)", "#CALC!")] [InlineData("=FILTER(B1:B4,A1:A4>99,\"none\")", "none")]
        [InlineData("=TEXTJOIN(\",\",FALSE,TAKE(SEQUENCE(5),-2))", "4,5")] [InlineData("=TEXTJOIN(\",\",FALSE,DROP(SEQUENCE(5),2))", "3,4,5")]
        [InlineData("=TEXTJOIN(\",\",FALSE,CHOOSECOLS(SEQUENCE(2,3),-1,1))", "3,1,6,4")] [InlineData("=TEXTJOIN(\",\",FALSE,CHOOSEROWS(SEQUENCE(3),-1))", "3")]
        [InlineData("=INDEX(HSTACK(SEQUENCE(2),SEQUENCE(3)),3,1)", "#N/A")] [InlineData("=TEXTJOIN(\",\",FALSE,VSTACK(SEQUENCE(2),B4))", "1,2,West")]
        [InlineData("=SUM(IF(A1:A4>15,A1:A4,0))", "70")] [InlineData("=SUM(IFERROR(1/(A1:A4-20),0))", "0")]
        public void Arrays(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// Two rows of SEQUENCE(2,1,-100,210) hold the cash flows -100 and 110, and
        /// SEQUENCE(2,1,45000,365) holds the dates, 365 days apart. That gives the 0.1 rate.
        /// </summary>
        [Theory]
        [InlineData("=LARGE(A1:A4,1)", "30")] [InlineData("=SMALL(A1:A4,5)", "#NUM!")] [InlineData("=PERCENTILE(A1:A4,0.25)", "17.5")]
        [InlineData("=RANK(20,A1:A4)", "2")] [InlineData("=RANK.EQ(30,A1:A4,1)", "4")] [InlineData("=RANK(25,A1:A4)", "#N/A")]
        [InlineData("=STDEV.P(2,4,4,4,5,5,7,9)", "2")] [InlineData("=VAR(1,2,3,4)", "1.66666666666667")] [InlineData("=STDEV(1)", "#DIV/0!")]
        [InlineData("=CORREL(SEQUENCE(3),SEQUENCE(3,1,6,-2))", "-1")] [InlineData("=PMT(0,12,1200)", "-100")] [InlineData("=PMT(0.01,12,1000)", "-88.8487886783417")]
        [InlineData("=FV(0.01,12,-100)", "1268.2503013197")] [InlineData("=PV(0.01,12,-100,0,1)", "1136.76282482195")] [InlineData("=NPV(0.1,110,121)", "200")] [InlineData("=PMT(-1,12,100)", "#DIV/0!")]
        [InlineData("=XIRR(SEQUENCE(2,1,-100,210),SEQUENCE(2,1,45000,365))", "0.1")]
        public void StatisticsAndFinance(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// The precedence cases fix the order: ^ is left-associative (2^3^2 is 8^2), unary minus
        /// binds before ^, and + binds before &amp;. When two errors meet, the leftmost one wins.
        /// Addresses are case-insensitive and may carry $ signs.
        /// </summary>
        [Theory]
        [InlineData("=1+2*3", "7")] [InlineData("=2^3^2", "64")] [InlineData("=-2^2", "4")] [InlineData("=-(1+2)%", "-0.03")] [InlineData("=\"a\"&1+2", "a3")] [InlineData("=1+2=3", "TRUE")]
        [InlineData("=\"5\"+\"50%\"", "5.5")] [InlineData("=\"a\"+1", "#VALUE!")] [InlineData("=\"a\"=\"A\"", "TRUE")] [InlineData("=1<\"a\"", "TRUE")] [InlineData("=0.1+0.2", "0.3")]
        [InlineData("=NA()+1/0", "#N/A")] [InlineData("=1/0+NA()", "#DIV/0!")] [InlineData("=SUM(D1:D2)", "#DIV/0!")] [InlineData("=COUNT(D1:D2)", "0")] [InlineData("=#REF!+1", "#REF!")]
        [InlineData("=FOO(1)", "#NAME?")] [InlineData("=foo", "#NAME?")] [InlineData("=GS1", "#REF!")] [InlineData("=(1+2", "#FORMULA!")] [InlineData("=ROUND(,1)", "#VALUE!")]
        [InlineData("=POWER(0,0)", "#NUM!")] [InlineData("=1E308*10", "#NUM!")] [InlineData("=_xlfn.SEQUENCE(2)", "1")] [InlineData("=$a$1+C9", "10")]
        public void OperatorsAndErrors(string formula, string expected) { Assert.Equal(expected, Show(formula)); }

        /// <summary>
        /// Sheet names match without regard to case, and a quote inside a quoted name is doubled.
        /// Table columns are found by header text. A name that is not a table, or a table whose
        /// header is duplicated, gives #REF! for a column reference.
        /// </summary>
        [Fact]
        public void CrossSheetNamesAndStructuredReferences()
        {
            // "Q1 Data" needs quoting because of its space, and "O'Brien" because of its
            // apostrophe.
            var book = new Book(); Sheet main = book.Sheets[0], data = new Sheet { Name = "Q1 Data" }, quoted = new Sheet { Name = "O'Brien" };
            book.Sheets.Add(data); book.Sheets.Add(quoted);
            Fill(data, "A1=5", "A2=7"); Fill(quoted, "B2=3");
            // D1:E1 are the headers of the Sales table, and F1 repeats "Amount" so that the Twice
            // table over E1:F2 has two columns with the same header.
            Fill(main, "D1=Region", "E1=Amount", "D2=N", "E2=10", "D3=S", "E3=20", "D4=N", "E4=30", "F1=Amount");
            main.Objects.Add(new SheetObject { Kind = SheetObjectKind.Table, Name = "Sales", Start = Key("D1"), End = Key("E4"), Settings = "" });
            main.Objects.Add(new SheetObject { Kind = SheetObjectKind.Table, Name = "Twice", Start = Key("E1"), End = Key("F2"), Settings = "" });
            data.Objects.Add(new SheetObject { Kind = SheetObjectKind.NamedRange, Name = "Inputs", Start = Key("A1"), End = Key("A2"), Settings = "" });
            // Rate is A2=7, so SUM(Inputs)*Rate is (5+7)*7=84.
            data.Objects.Add(new SheetObject { Kind = SheetObjectKind.NamedRange, Name = "Rate", Start = Key("A2"), End = Key("A2"), Settings = "" });
            // SUM(sales[amount]) adds E2:E4, 10+20+30=60. The SUMIF over Region "N" adds rows 2
            // and 4, 10+30=40.
            var formulas = new[] { "='Q1 Data'!A1*2", "=SUM('q1 data'!A1:A2)", "='O''Brien'!B2", "='Nope'!A1", "=SUM(sales[amount])", "=SUMIF(Sales[Region],\"N\",Sales[Amount])",
                "=SUM(Inputs)*Rate", "=Sales[Nope]", "=Inputs[Amount]", "=Twice[Amount]", "=Missing+1" };
            var expected = new[] { "10", "12", "3", "#REF!", "60", "40", "84", "#REF!", "#REF!", "#REF!", "#NAME?" };
            // Book.Key takes a zero-based row and column, so formula i lands in column A at row
            // 11+i, below all filled cells.
            for (int i = 0; i < formulas.Length; i++) main.Write(Book.Key(10 + i, 0), new Cell { Text = formulas[i] });
            // The FILTER result spills down from H1. The expectation below reads 10 and 30 in
            // H1:H2 and an empty H3.
            Fill(main, "H1==FILTER(Sales[Amount],Sales[Region]=\"N\")");
            var calculator = new Calculator(book);
            Assert.Equal(expected, Enumerable.Range(0, formulas.Length).Select(i => calculator.Display(main, Book.Key(10 + i, 0))));
            Assert.Equal(new[] { "10", "30", "" }, new[] { "H1", "H2", "H3" }.Select(a => calculator.Display(main, Key(a))));
        }

        /// <summary>
        /// A spill is expected to fail with #SPILL! when any target cell is occupied, whether by
        /// plain text (E2 blocks D1's 2×2 block) or by another formula (H2 blocks H1). A #
        /// reference to a failed spill carries the error, and a # reference to a cell that anchors
        /// no spill gives #REF!.
        /// </summary>
        [Fact]
        public void SpillsPlaceBlockAndReleaseAfterEdits()
        {
            var book = new Book(); var sheet = book.Sheets[0];
            Fill(sheet, "A1==SEQUENCE(3)", "B1==SUM(A1#)", "B2==A3", "D1==SEQUENCE(2,2)", "E2=x", "L1==D1#", "H1==SEQUENCE(3)", "H2==SEQUENCE(2)", "GR1==SEQUENCE(1,2)", "J1==B2#", "J2==D2#");
            var calculator = new Calculator(book);
            Func<string, string> show = address => calculator.Display(sheet, Key(address));
            // A1's SEQUENCE(3) fills A1:A3, so A2=2, SUM(A1#)=1+2+3=6 and B2 reads A3=3. H2's own
            // SEQUENCE(2) places 1 and 2 in H2:H3.
            Assert.Equal(new[] { "2", "6", "3", "#SPILL!", "#SPILL!", "#SPILL!", "1", "2", "#SPILL!", "#REF!", "#REF!" },
                new[] { "A2", "B1", "B2", "D1", "L1", "H1", "H2", "H3", "GR1", "J1", "J2" }.Select(show));
            // A3 holds no text of its own. Its value comes from A1's spill.
            Assert.True(calculator.IsSpillChild(sheet, Key("A3")));
            // Clearing the blocker releases the spill on the next refresh.
            sheet.Write(Key("E2"), new Cell()); calculator.Refresh();
            // With E2 empty, D1's block is 1,2 over 3,4, so E2 shows 4 and L1, which references
            // D1#, shows 1.
            Assert.Equal(new[] { "1", "4", "1" }, new[] { "D1", "E2", "L1" }.Select(show));
        }

        /// <summary>
        /// F2 is a formula reached first through J1's VLOOKUP range. After G1 changes, Refresh must
        /// recompute both F2 and the lookup that reads it.
        /// </summary>
        [Fact]
        public void RefreshReachesAFormulaFirstEvaluatedInsideALookupRange()
        {
            var book = new Book(); var sheet = book.Sheets[0];
            // Exact VLOOKUP(5) hits row 2 and returns F2, which is G1*2=6.
            Fill(sheet, "E1=1", "E2=5", "F1=x", "F2==G1*2", "G1=3", "J1==VLOOKUP(5,E1:F2,2,FALSE)");
            var calculator = new Calculator(book); calculator.Refresh();
            Assert.Equal("6", calculator.Display(sheet, Key("J1")));
            Fill(sheet, "G1=4"); calculator.Refresh();
            Assert.Equal(new[] { "8", "8" }, new[] { "F2", "J1" }.Select(a => calculator.Display(sheet, Key(a))));
        }

        /// <summary>
        /// Prepare runs the callback it is given, and that callback throws here. The exception must
        /// reach the caller, and later Display calls must still place spills and compute
        /// dependants.
        /// </summary>
        [Fact]
        public void PrepareCancelledWhilePlacingSpillsRunsAgain()
        {
            var book = new Book(); var sheet = book.Sheets[0];
            Fill(sheet, "A1==SEQUENCE(3)", "B1==A2*10");
            var calculator = new Calculator(book);
            Assert.Throws<OperationCanceledException>(() => calculator.Prepare(() => throw new OperationCanceledException()));
            // A2=2 shows the spill was placed after the cancel, and B1=A2*10=20 shows the
            // dependant saw it.
            Assert.Equal(new[] { "2", "20" }, new[] { "A2", "B1" }.Select(a => calculator.Display(sheet, Key(a))));
        }

        /// <summary>
        /// A two-cell cycle and a self-reference must both show #CYCLE!. IFERROR treats #CYCLE! as
        /// an error it can catch. A long chain must evaluate through to its end.
        /// </summary>
        [Fact]
        public void CyclesAndDeepChains()
        {
            var book = new Book(); var sheet = book.Sheets[0];
            Fill(sheet, "A1==B1", "B1==A1+1", "C1==C1", "D1==IFERROR(A1,0)");
            // Book.Key(row,5) is column F at row row+1, so each cell adds 1 to the cell above.
            // Starting from F1=1, F400 becomes 400.
            for (int row = 1; row < 400; row++) sheet.Write(Book.Key(row, 5), new Cell { Text = "=F" + row + "+1" });
            Fill(sheet, "F1=1");
            var calculator = new Calculator(book);
            Assert.Equal(new[] { "#CYCLE!", "#CYCLE!", "#CYCLE!", "0", "400" }, new[] { "A1", "B1", "C1", "D1", "F400" }.Select(a => calculator.Display(sheet, Key(a))));
        }

        /// <summary>
        /// Semicolons become commas and decimal commas become points, outside string literals only.
        /// German function names are translated, but text inside quotes, the sheet name WAHR! and
        /// the structured column name [SUMME] stay as written. The space between a name and its
        /// bracket is kept.
        /// </summary>
        [Theory]
        [InlineData("=RUNDEN(1,5;0)", "=ROUND(1.5,0)")] [InlineData("=summe (A1,A2)", "=SUM (A1,A2)")]
        [InlineData("=WENN(WAHR;\"SUMME(1;2)\";WAHR!A1)", "=IF(TRUE,\"SUMME(1;2)\",WAHR!A1)")] [InlineData("=ANZAHL2(Tab[SUMME])", "=COUNTA(Tab[SUMME])")]
        public void GermanFormulasNormalize(string formula, string expected) { Assert.Equal(expected, ConsoleFormula.Normalize(formula)); }

        /// <summary>
        /// Relative parts shift by the row and column offset while $-fixed parts stay. Quoted text,
        /// structured references and sheet prefixes such as AB1! are not treated as cells. A
        /// reference moved above row 1 becomes #REF!, and text without a leading '=' is returned
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("=A1+$B$2+$C3+D$4", 1, 1, "=B2+$B$2+$C4+E$4")] [InlineData("='Q1 Data'!A1+\"A1\"+Sales[A1]+AB1!B2", 1, 0, "='Q1 Data'!A2+\"A1\"+Sales[A1]+AB1!B3")]
        [InlineData("=SUM(A1:B2)", -1, 0, "=SUM(#REF!:B1)")] [InlineData("A1", 1, 1, "A1")]
        public void FormulasMoveWithTheirCell(string formula, int rows, int columns, string expected) { Assert.Equal(expected, Book.MoveFormula(formula, rows, columns)); }
    }

    /// <summary>
    /// The WindowFixture is passed in through the constructor, and each test runs its work on the
    /// window through fixture.Run.
    /// </summary>
    [Collection("Window")]
    public sealed class FormulaAuditTests
    {
        private readonly WindowFixture fixture;
        public FormulaAuditTests(WindowFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void AuditListsInputsStepsAndTableDeviation()
        {
            // All sheet setup and the FormulaAudit calls happen inside the Run delegate. Only the
            // resulting strings come back to the test thread for the asserts.
            var texts = fixture.Run(window =>
            {
                WindowFixture.NewBook(window);
                var book = WindowFixture.Field<Book>(window, "book"); var sheet = WindowFixture.Field<Sheet>(window, "sheet");
                var rates = new Sheet { Name = "Rates" }; rates.Write(0, new Cell { Text = "3" }); book.Sheets.Add(rates);
                sheet.Write(0, new Cell { Text = "Team" }); sheet.Write(1, new Cell { Text = "Betrag" }); sheet.Write(2, new Cell { Text = "Netto" });
                // Column B rows 2–5 get 10,20,30,40. Column C doubles the B cell one row down,
                // except C5, which multiplies B5 by Rates!A1 instead. That breaks the column's
                // pattern and is the deviation the audit must report.
                for (int row = 1; row <= 4; row++) { sheet.Write(Book.Key(row, 1), new Cell { Text = (row * 10).ToString() }); sheet.Write(Book.Key(row, 2), new Cell { Text = "=B" + (row + 1) + (row == 4 ? "*Rates!A1" : "*2") }); }
                // The Umsatz table covers the header row and rows 2–5 of columns A to C, so it
                // includes the deviating C5.
                sheet.Objects.Add(new SheetObject { Kind = SheetObjectKind.Table, Name = "Umsatz", Start = 0, End = Book.Key(4, 2), Settings = "" });
                // E1 reads 60 cells in A1:A60, more than the audit lists. E2 refers to itself.
                sheet.Write(Book.Key(0, 4), new Cell { Text = "=SUM(A1:A60)" }); sheet.Write(Book.Key(1, 4), new Cell { Text = "=E2+1" });
                return new[] { "C5", "C3", "B2", "E1", "E2" }.Select(a => (string)WindowFixture.Call(window, "FormulaAudit", Key(a))).ToArray();
            });
            // C5 is 40*3=120. The report starts with the address, the formula and the result, on
            // separate lines.
            Assert.StartsWith("C5 · =B5*Rates!A1" + Environment.NewLine + "Ergebnis: 120", texts[0]);
            Assert.Contains("weicht", texts[0]); Assert.Contains("Sheet 1!B5 = 40", texts[0]); Assert.Contains("Rates!A1 = 3", texts[0]); Assert.Contains("* → 120", texts[0]);
            Assert.DoesNotContain("weicht", texts[1]);
            Assert.Equal("B2 enthält keine Formel.", texts[2]);
            // Exactly 50 input lines from column A are expected, followed by the note that more
            // input cells exist.
            Assert.Contains("Weitere Eingabezellen vorhanden.", texts[3]); Assert.Equal(50, texts[3].Split('\n').Count(line => line.StartsWith("Sheet 1!A")));
            // A self-referencing cell reports #CYCLE! and does not list itself as one of its own
            // inputs.
            Assert.Contains("Ergebnis: #CYCLE!", texts[4]); Assert.DoesNotContain("!E2 =", texts[4]);
        }
    }
}
