/*
 * Checks PolyData's direct SQL Server mode with a connection string to loopback port 1 and a one
 * second connect timeout, so every query fails quickly and each method's fallback answer shows.
 * The other tests need no server: they cover connection-string parsing, the quoted user and group
 * list, the primary-key WHERE, SaveDataRow's refusals and CompileFunction.
 */
using System.Data;

namespace PridaRen.Tests;

/// <summary>PolyData's direct SQL Server mode, pointed at a closed loopback port: no SQL Server can be had here.</summary>
public class PolyDataDirectTests
{
    const string Closed = "Server=127.0.0.1,1;Database=SQPX_TEST;User Id=sa;Password=secret;Connect Timeout=1;Encrypt=False";

    [Fact]
    public void BuildsFromAConnectionString()
    {
        PolyData pold = new(Closed);
        // User Id is not copied into Username, which stays empty; WinCnx is false with SQL
        // credentials and true when the last constructor argument is true.
        Assert.Equal(("127.0.0.1,1", "SQPX_TEST", false, ""), (pold.Server, pold.Database, pold.WinCnx, pold.Username));
        Assert.Equal("secret", pold.PassWord());
        Assert.True(new PolyData("127.0.0.1,1;Connect Timeout=1", "base", "", "", true).WinCnx);
    }

    [Fact]
    public void QueriesFailWithoutTheServer()
    {
        PolyData pold = new(Closed);
        PolyDataWarning? warning = null;
        pold.Warning += (_, w) => warning = w;
        Assert.Equal("", pold.GetDataScalar("SELECT 1"));
        Assert.Null(warning);
        // Without warning: true a failure only returns ""; with it, the Warning event gets the
        // title and the SQL, and throwException: true throws a plain Exception instead.
        Assert.Equal("", pold.GetDataScalar("SELECT 2", warning: true));
        Assert.Equal(("Erreur sql", "SELECT 2"), (warning!.Title, warning.Sql));
        Assert.Throws<Exception>(() => pold.GetDataScalar("SELECT 3", throwException: true));
        Assert.Equal(-2, pold.ExecuteQuery("DELETE T"));
        Assert.Null(pold.GetDataQuery("SELECT * FROM T"));
        Assert.True((DateTime.Now - pold.GetDate()).Duration() < TimeSpan.FromMinutes(1));
        Assert.Equal("", pold.StartNotification());
        Assert.Equal("Répertoire de Sauvegarde non déterminé.", General.CopyBaseSQL("127.0.0.1,1;Connect Timeout=1", "BASE", "pw"));
    }

    [Fact]
    public void SaveDataRowRefusesRowsItCannotSave()
    {
        PolyData pold = new();
        PolyDataWarning? warning = null;
        pold.Warning += (_, w) => warning = w;
        DataTable dt = new("T");
        dt.Columns.Add("A");
        Assert.Equal(PolyData.SaveResponse.DrNothing, pold.SaveDataRow(null));
        Assert.Equal(PolyData.SaveResponse.Detached, pold.SaveDataRow(dt.NewRow()));
        // A null row, a row never added to a table, and a table with no "TableMain" extended
        // property each get their own answer, and the last also raises Warning.
        Assert.Equal(PolyData.SaveResponse.NoTableMain, pold.SaveDataRow(dt.Rows.Add("x"), true));
        Assert.NotNull(warning);
    }

    [Fact]
    public void SaveDataRowReportsARowItCouldNotSave()
    {
        PolyData pold = new(Closed);
        DataTable main = new("ET_GLOBAL");
        main.Columns.Add("ID", typeof(int));
        main.Columns.Add("TYPE");
        main.Columns.Add("TYPE_CORBEILLE");
        main.Columns.Add("REF_INTERNE");
        main.PrimaryKey = [main.Columns["ID"]!];
        DataTable dt = main.Clone();
        dt.ExtendedProperties.Add("TableMain", main);
        DataRow untyped = dt.Rows.Add(1, null, null, "R1");
        DataRow unchanged = dt.Rows.Add(2, "Devis", null, "R2");
        dt.AcceptChanges();
        untyped.Delete();
        // The failed delete is rolled back, so the row returns to Unchanged and can be deleted
        // again.
        Assert.Equal(PolyData.SaveResponse.SQLError, pold.SaveDataRow(untyped));
        Assert.Equal(DataRowState.Unchanged, untyped.RowState);
        unchanged["TYPE"] = "Devis";
        // Writing TYPE's current value back is answered UnChanged even without a server, while the
        // new row and the row of the table lacking TYPE get SQLError.
        Assert.Equal(PolyData.SaveResponse.UnChanged, pold.SaveDataRow(unchanged));
        Assert.Equal(PolyData.SaveResponse.SQLError, pold.SaveDataRow(dt.Rows.Add(3, "Devis", null, "R3")));
        DataTable withoutType = new("ET_GLOBAL");
        withoutType.Columns.Add("ID", typeof(int));
        withoutType.ExtendedProperties.Add("TableMain", main);
        withoutType.Rows.Add(4).AcceptChanges();
        withoutType.Rows[0].Delete();
        Assert.Equal(PolyData.SaveResponse.SQLError, pold.SaveDataRow(withoutType.Rows[0]));
    }

    [Fact]
    public void ListsTheUserAndGroups()
    {
        // Quotes inside names are doubled, groups are split on a comma or a pipe, and the user
        // comes first.
        Assert.Equal("'o''neil','g1','g2'", new PolyData { Username = "o'neil", Groups = "g1,g2" }.UserAndGroups());
        Assert.Equal("'u','a','b'", new PolyData { Username = "u", Groups = "a|b" }.UserAndGroups());
        Assert.Equal("'u'", new PolyData { Username = "u" }.UserAndGroups());
    }

    [Fact]
    public void BuildsTheWhereOfARowsPrimaryKey()
    {
        DataTable main = new("T");
        main.Columns.Add("ID", typeof(int));
        main.Columns.Add("CODE");
        main.Columns.Add("NOM");
        main.PrimaryKey = [main.Columns["ID"]!, main.Columns["CODE"]!];
        DataTable dt = main.Clone();
        DataRow dr = dt.Rows.Add(5, "A'B", "n");
        PolyData pold = new();
        Assert.Equal("", pold.GetPrimaryWhere(dr));
        dt.ExtendedProperties.Add("TableMain", main);
        // Key columns are bracketed and joined with AND; numeric ones are unquoted and text ones
        // are quoted with the inner quote doubled.
        Assert.Equal(" WHERE [ID] = 5 AND [CODE] = 'A''B'", pold.GetPrimaryWhere(dr));
        Assert.Equal("", pold.GetPrimaryWhere(null));
        Assert.True(PolyData.DataColumnIsNumeric(main.Columns["ID"]!));
        Assert.False(PolyData.DataColumnIsNumeric(main.Columns["CODE"]!));
    }

    [Fact]
    public void CompileFunctionAnswersWithoutTheServer()
    {
        PolyData pold = new();
        Assert.Equal("", pold.CompileFunction(""));
        Assert.Equal(false, pold.CompileFunction("", true));
        Assert.Equal("12", pold.CompileFunction("12"));
        Assert.Equal(true, pold.CompileFunction("Vrai"));
        Assert.Equal(false, pold.CompileFunction("'non'"));
        Assert.Equal(true, pold.CompileFunction("a = a"));
        General.CompilResult["formule en cache"] = 42;
        // General.CompilResult is static, so this cached entry is answered by its formula text
        // here and stays set for later tests.
        Assert.Equal(42, pold.CompileFunction("formule en cache"));
    }
}
