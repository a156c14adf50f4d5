/*
 * Exercises General's helpers: filling {FIELD} templates from data rows, reading number and true
 * or false words, AES encryption under a key set for the test run, byte, hex and XML conversions,
 * colours, SQL value typing and quoting, writing tables as text and loopback network checks. Tests
 * build their own rows through Row, a one-row table whose column types come from the given values.
 * The key is set in a module initializer, which runs before any test code in the assembly, so it
 * is in the environment before Crypt is first called.
 */
using System.Data;
using System.Data.SqlTypes;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PridaRen.Tests;

public class GeneralTests
{
    /// <summary>The data key that PridaRen reads from its setting, for this test run.</summary>
    [ModuleInitializer]
    internal static void SetTheCryptKey() => Environment.SetEnvironmentVariable("PRIDAREN_CRYPTKEY", "test-key-of-thirty-two-bytes-abc");

    /// <summary>
    /// Column types follow the values, except DBNull, which gives a string column; Rows.Add returns
    /// the new row still tied to its table, which tests reach through dr.Table.
    /// </summary>
    static DataRow Row(string table, params (string Name, object Value)[] columns)
    {
        DataTable dt = new(table);
        foreach (var c in columns) dt.Columns.Add(c.Name, c.Value == DBNull.Value ? typeof(string) : c.Value.GetType());
        return dt.Rows.Add(columns.Select(c => c.Value).ToArray());
    }

    [Fact]
    public void ReplaceAccFillsATemplateFromARow()
    {
        bool notEmpty = false;
        DataRow dr = Row("ARTICLE", ("ARTICLE", "A100"), ("PRIX", 12.5m));
        // {ARTICLE} takes the column, {ARTICLE.PRIX;0.00} the table-qualified column formatted
        // after the semicolon, so 12.5m gives 12.50; an unknown field stays as written, and
        // notEmpty turns true since a value was found.
        string text = General.ReplaceAcc([dr], "Article {ARTICLE} à {ARTICLE.PRIX;0.00} € {INCONNU}", ref notEmpty);
        Assert.Equal("Article A100 à 12.50 € {INCONNU}", text);
        Assert.True(notEmpty);
    }

    [Fact]
    public void ReplaceAccResolvesNestedBracesNumbersQuotesAndLists()
    {
        bool notEmpty = false;
        DataRow dr = Row("ARTICLE", ("TYPE", "HT"), ("PRIX_HT", 12.500m), ("QTE", 100), ("NOM", "l'écrou"));
        // The inner {TYPE} is filled first, giving {PRIX_HT}; N* drops trailing zeros, so 12.500
        // becomes 12.5; with the last argument true a single quote is doubled as in SQL, hence
        // l''écrou.
        Assert.Equal("12.5 100 l''écrou", General.ReplaceAcc([dr], "{PRIX_{TYPE};N*} {QTE;N*} {NOM}", ref notEmpty, true));
        DataTable lines = new("LIGNE");
        lines.Columns.Add("ARTICLE");
        List<DataRow> rows = [lines.Rows.Add("A1"), lines.Rows.Add("A2")];
        // The $ suffix joins the field's value from every row into a quoted, comma-separated list.
        Assert.Equal("IN ('A1','A2')", General.ReplaceAcc(rows, "IN ({ARTICLE$})", ref notEmpty));
        Assert.Equal("LIGNE.ARTICLE", General.GetAcc("{LIGNE.ARTICLE} {A{B}} {LIGNE.ARTICLE}")[0]);
        // GetAcc lists each field once, in order of first appearance, keeping a nested name such
        // as A{B} whole.
        Assert.Equal(["X", "A{B}"], General.GetAcc("{X} {A{B}} {X}"));
    }

    [Fact]
    public void ReplaceAccLeavesNotEmptyAccFalseWhenEveryValueIsEmpty()
    {
        bool notEmpty = false;
        // A DBNull value fills in as empty text and leaves notEmpty false.
        Assert.Equal("[]", General.ReplaceAcc([Row("T", ("NOM", DBNull.Value))], "[{NOM}]", ref notEmpty));
        Assert.False(notEmpty);
    }

    [Fact]
    public void RecognisesAndTrimsNumbers()
    {
        Assert.All(["12,5", "-3", "0", "1.000"], s => Assert.True(General.IsNumeric(s)));
        Assert.All(["abc", "", null], s => Assert.False(General.IsNumeric(s!)));
        // Only fractional trailing zeros and the then-bare point go; 100 keeps its zeros.
        Assert.Equal(["12.5", "12", "100"], new[] { "12.500", "12.000", "100" }.Select(General.NumberWithoutRightZero));
    }

    [Fact]
    public void CryptAndDecryptRoundTrip()
    {
        string crypted = General.Crypt("Server=x;Password=p");
        Assert.NotEqual("Server=x;Password=p", crypted);
        Assert.Equal("Server=x;Password=p", General.Decrypt(crypted));
        Assert.Equal("", General.Crypt(""));
        Assert.Null(General.Decrypt(Convert.ToBase64String(new byte[16])));
        using Aes aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("PRIDAREN_CRYPTKEY")!);
        // Crypt must equal AES in ECB mode with PKCS7 padding under the same key, written as
        // Base64.
        Assert.Equal(Convert.ToBase64String(aes.EncryptEcb("x"u8, PaddingMode.PKCS7)), General.Crypt("x"));
    }

    [Fact]
    public void ConvertsBytesAndTimes()
    {
        Assert.Equal([1, 2], General.GetBytesFromStream(new MemoryStream([1, 2])));
        // The hex pairs are split on the given separator and read in either case.
        Assert.Equal([10, 255], General.ConvertStringToBytes("0A-ff", "-"));
        Assert.Equal([10, 255], General.GetBytesFromHexString("0AFF"));
        DateTime start = new(2026, 1, 1);
        // The expected text uses four decimals in the current culture plus sec., so 1500 ms gives
        // 1.5000 sec. where the decimal separator is a point.
        Assert.Equal(1.5.ToString("0.0000") + " sec.", General.GetDifTimeSecond(start, start.AddMilliseconds(1500)));
    }

    [Fact]
    public void ReadsXmlAttributes()
    {
        XmlElement e = General.GetXmlElementFromString("<e b='1' s='x' f='2.5' d='3.25' n='abc' />")!;
        Assert.True(General.GetBoolAtt(e, "b"));
        Assert.False(General.GetBoolAtt(null!, "b"));
        Assert.Equal("x", General.GetStringAtt(e, "s"));
        Assert.Equal("", General.GetStringAtt(null!, "s"));
        Assert.Equal(float.Parse("2.5"), General.GetFloatAtt(e, "f"));
        // Text that is not a number gives 0, as does a missing attribute for GetDecimalAtt.
        Assert.Equal(0, General.GetFloatAtt(e, "n"));
        Assert.Equal(decimal.Parse("3.25"), General.GetDecimalAtt(e, "d"));
        Assert.Equal(0, General.GetDecimalAtt(e, "absent"));
    }

    [Fact]
    public void ReadsColours()
    {
        Assert.Equal(Color.Red.ToArgb(), General.GetColor("Red", "Black").ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), General.GetColor("", "Blue").ToArgb());
        Assert.Equal([12, 34, 65], General.GetRgbColor("12,34,65;commentaire", "Black"));
        // A whole number is read as an ARGB value; text that is neither a name nor a number falls
        // back to the default colour.
        Assert.Equal(Color.FromArgb(-16776961).ToArgb(), General.GetColor("-16776961", "Black").ToArgb());
        Assert.Equal(Color.Black.ToArgb(), General.GetColor("12.x.3", "Black").ToArgb());
    }

    [Fact]
    public void RecognisesTrueAndFalseWords()
    {
        // IsTrue and IsFalse are not opposites: empty text is neither, and NOT before a word turns
        // its meaning round.
        Assert.All(["vrai", "1", "NOT NO"], s => Assert.True(General.IsTrue(s)));
        Assert.All(["non", "", "faux"], s => Assert.False(General.IsTrue(s)));
        Assert.All(["faux", "NOT YES", "null"], s => Assert.True(General.IsFalse(s)));
        Assert.All(["true", ""], s => Assert.False(General.IsFalse(s)));
    }

    [Fact]
    public void ChecksTextForms()
    {
        // One level of entities is decoded, so &amp;amp; becomes &amp;; null gives empty text.
        Assert.Equal("a <b> &amp;", General.GetValidInnerText("a &lt;b&gt; &amp;amp;"));
        Assert.Equal("", General.GetValidInnerText(null!));
        Assert.True(General.IsFieldName("{A}"));
        Assert.False(General.IsFieldName("{A}{B}"));
        Assert.False(General.IsFieldName("A"));
        Assert.Equal("Depot Evry ca", General.RemoveDiacritics("Dépôt Évry ça"));
        // A leading comment line and an opening parenthesis are passed over before SELECT is
        // looked for; text that is only a comment is not a select.
        Assert.True(General.SQLIsSelect("-- lecture\r\n(SELECT 1)"));
        Assert.False(General.SQLIsSelect("-- seulement un commentaire"));
        Assert.False(General.SQLIsSelect("UPDATE T SET A = 1"));
    }

    [Fact]
    public void DetectsChangedBytes()
    {
        DataRow dr = Row("T", ("IMG", new byte[] { 1, 2 }), ("NOM", "a"));
        // AcceptChanges makes {1,2} the original version, so writing an equal new array counts as
        // unchanged: the bytes are compared, not the arrays' identity.
        dr.AcceptChanges();
        dr["IMG"] = new byte[] { 1, 2 };
        Assert.False(General.IsBytesChanged(dr.Table.Columns["IMG"]!, dr));
        dr["IMG"] = new byte[] { 1, 3 };
        Assert.True(General.IsBytesChanged(dr.Table.Columns["IMG"]!, dr));
        dr["IMG"] = DBNull.Value;
        // DBNull over bytes counts as a change; a column that does not hold bytes gives false.
        Assert.True(General.IsBytesChanged(dr.Table.Columns["IMG"]!, dr));
        Assert.False(General.IsBytesChanged(dr.Table.Columns["NOM"]!, dr));
    }

    [Fact]
    public void TypesValuesForSql()
    {
        Guid id = Guid.NewGuid();
        DataRow dr = Row("T", ("NOM", "O'Brien"), ("SECRET", "s"), ("N", 5), ("ID", id), ("VIDE", DBNull.Value), ("B", true), ("D", 2.5));
        DataColumnCollection c = dr.Table.Columns;
        // The aes-256 extended property marks a column whose value GetSQLType encrypts with Crypt
        // before wrapping it.
        c["SECRET"]!.ExtendedProperties.Add("aes-256", true);
        Assert.Equal(new SqlString("O'Brien"), General.GetSQLType(dr, c["NOM"]!));
        Assert.Equal(new SqlString(General.Crypt("s")), General.GetSQLType(dr, c["SECRET"]!));
        Assert.Equal(new SqlInt32(5), General.GetSQLType(dr, c["N"]!));
        Assert.Equal(new SqlGuid(id), General.GetSQLType(dr, c["ID"]!));
        // A DBNull value comes back as an SqlNullValueException object, returned rather than
        // thrown.
        Assert.IsType<SqlNullValueException>(General.GetSQLType(dr, c["VIDE"]!));
        Assert.Equal(new SqlGuid(id), General.GetGuid(id.ToString()));
        Assert.Equal(SqlGuid.Null, General.GetGuid(null!));
        Assert.Equal("'x'", General.ProtoTypedata(null, "x"));
        Assert.Equal(" = 5", General.ProtoTypedata(c["N"], 5));
        Assert.Equal(" = 1", General.ProtoTypedata(c["B"], true));
        // DBNull in a numeric column gives 0, and null in a text column gives empty quotes.
        Assert.Equal(" = 0", General.ProtoTypedata(c["N"], DBNull.Value));
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The French culture uses a decimal comma, so a point here shows doubles are written the
        // same in any culture; finally puts the culture back for later tests.
        CultureInfo.CurrentCulture = new("fr-FR");
        try { Assert.Equal(" = 2.5", General.ProtoTypedata(c["D"], 2.5)); }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(" = 'O''Brien'", General.ProtoTypedata(c["NOM"], "O'Brien"));
        Assert.Equal(" = ''", General.ProtoTypedata(c["NOM"], null));
        // The last argument turns the comparison into a LIKE prefix match, the quote still doubled
        // and % appended.
        Assert.Equal("LIKE 'O''B%'", General.ProtoTypedata(c["NOM"], "O'B", true));
        Assert.True(General.ColumnIsNumeric(c["N"]!));
        Assert.False(General.ColumnIsNumeric(c["NOM"]!));
        Assert.False(General.ColumnIsNumeric(null!));
    }

    [Fact]
    public void ConvertsXElements()
    {
        Assert.Equal("1", General.GetXmlElementFromXElement(new XElement("a", new XAttribute("x", 1)))!.GetAttribute("x"));
        // Malformed XML and null both give null rather than an exception.
        Assert.Null(General.GetXmlElementFromString("<a>"));
        Assert.Null(General.GetXmlElementFromString(null!));
    }

    [Fact]
    public void WritesATableAsText()
    {
        DataTable dt = new();
        dt.Columns.Add("A");
        dt.Columns.Add("B");
        dt.Rows.Add("1", DBNull.Value);
        string nl = Environment.NewLine;
        // vbtab names a tab separator, true adds the header row, and DBNull is written as nothing.
        Assert.Equal($"A\tB{nl}1\t{nl}", General.GetStringFromDataTable(dt, true, "vbtab"));
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "sous", "t.csv");
        // The first call creates the missing folders and writes header and row, the second appends
        // a row without header, and the default call overwrites with the row alone, separated by
        // semicolons.
        General.SaveDataTableToFile(dt, file, false, true);
        General.SaveDataTableToFile(dt, file, true);
        Assert.Equal($"A;B{nl}1;{nl}1;{nl}", File.ReadAllText(file));
        General.SaveDataTableToFile(dt, file);
        Assert.Equal($"1;{nl}", File.ReadAllText(file));
    }

    [Fact]
    public void ReachesLoopbackAddresses()
    {
        using Listener listener = new() { Body = [9] };
        // The listener's port is open, and a port from FreePort, where nothing listens, is not.
        Assert.True(General.AdressePortIsOpen("127.0.0.1", new Uri(listener.Url).Port));
        Assert.False(General.AdressePortIsOpen("127.0.0.1", Listener.FreePort()));
        Assert.True(General.Ping("127.0.0.1"));
        // {width}, {height} and {text} are filled in, the text URL-encoded so ; becomes %3B, and
        // the fetched body comes back as the bytes.
        General.QRCodeSite = listener.Url + "qr?w={width}&h={height}&t={text}";
        Assert.Equal([9], General.GetQrCodeBytes("SolteDex_API;x", 100, 50));
        Assert.Equal("/qr?w=100&h=50&t=SolteDex_API%3Bx", listener.LastUrl);
    }
}
