namespace PridaRen.Tests;

/// <summary>PolyData in API mode, against the web service stand-in started by stubs/start.sh.</summary>
public class PolyDataApiTests
{
    public const string Url = "http://127.0.0.1:5080/";
    public const string Key = "demo-key";

    [Fact]
    public void ConnectsAndQueriesThroughTheWebService()
    {
        PolyData pold = new(Url, Key, 5000);
        Assert.Equal("soltedex", pold.Username);
        Assert.Equal("Magasin,Inventaire", pold.Groups);
        Assert.Equal("Dépôt Nord", pold.GetDataScalar("SELECT LIBELLE FROM DEPOT WHERE DEPOT = 'D01'"));
        var dt = pold.GetDataQuery("SELECT DEPOT, LIBELLE FROM DEPOT ORDER BY DEPOT")!;
        Assert.Equal(["D01", "D02"], dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["DEPOT"]));
    }

    [Fact]
    public void AnswersForNoRowAndForBadQueries()
    {
        PolyData pold = new(Url, Key, 5000);
        // No row gives an empty scalar and an error gives "ERR:" text; GetDataQuery instead gives
        // null on error and an empty table when no row matches.
        Assert.Equal("", pold.GetDataScalar("SELECT LIBELLE FROM DEPOT WHERE DEPOT = 'ZZZ'"));
        Assert.StartsWith("ERR:", (string)pold.GetDataScalar("SELECT * FROM TABLE_ABSENTE")!);
        Assert.Null(pold.GetDataQuery("SELECT * FROM TABLE_ABSENTE"));
        Assert.Equal(0, pold.GetDataQuery("SELECT * FROM DEPOT WHERE DEPOT = 'ZZZ'")!.Rows.Count);
    }

    [Fact]
    public void ATimeoutOfZeroOrUnderASecondStillQueries()
    {
        foreach (int timeout in new[] { 0, 500 })
        {
            PolyData pold = new(Url, Key, timeout);
            Assert.Equal("soltedex", pold.Username);
            Assert.Equal(2, pold.GetDataQuery("SELECT DEPOT FROM DEPOT")!.Rows.Count);
        }
    }

    [Theory]
    [InlineData(Url, "mauvaise-clé")]
    [InlineData("http://127.0.0.1:1/", Key)]
    public void AWrongKeyOrAnAddressWhereNothingListensGivesAnErrorUsername(string url, string key)
    {
        PolyData pold = new(url, key, 5000);
        // A login failure shows up as "ERR:" text in Username rather than as an exception, and
        // queries then give null.
        Assert.StartsWith("ERR:", pold.Username);
        Assert.Null(pold.GetDataQuery("SELECT * FROM DEPOT"));
    }
}
