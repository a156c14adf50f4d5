/*
 * Calls the Http helpers against the web service at PolyDataApiTests.Url for the queries, and
 * against a Listener for everything else. Each test sets the Listener's Status and Body, then
 * reads LastBody and LastAuthorization to see what was sent. Loopback port 1, where nothing
 * listens, gives the refused connection. Each test checks both the normal answer and the failure
 * answer, which is null, text starting with "ERR:", or the response body.
 */
using System.Net;
using System.Text;

namespace PridaRen.Tests;

public class HttpTests
{
    const string Url = PolyDataApiTests.Url;

    static Dictionary<string, string> Form(string query, bool scalar) => new()
    {
        ["key"] = PolyDataApiTests.Key,
        ["query"] = query,
        ["scalar"] = scalar ? "true" : "false",
    };

    [Fact]
    public void CallsTheWebServiceForAValueAndForATable()
    {
        Assert.Equal("Vis 4x40", Http.GetDataScalarFromLandevikApi(Url, "", Form("SELECT DESIGNATION FROM ARTICLE WHERE ARTICLE = 'A100'", true)));
        var form = Form("SELECT ARTICLE FROM ARTICLE WHERE DEPOT = 'D01' ORDER BY ARTICLE", false);
        var dt = Http.GetDataTableFromLandevikApi(Url, "", form);
        // The table call writes "outputformat" = "xml" into the caller's own dictionary, so the
        // form passed in is changed by the call.
        Assert.Equal("xml", form["outputformat"]);
        Assert.Equal(["A100", "A200"], dt.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
    }

    [Fact]
    public void GetDataTableGivesNullForAnErrorAnswerOrAnErrorTable()
    {
        // A request that cannot connect and a query the service rejects both come back as null
        // rather than as an exception.
        Assert.Null(Http.GetDataTableFromLandevikApi("http://127.0.0.1:1/", "", Form("SELECT 1", false)));
        Assert.Null(Http.GetDataTableFromLandevikApi(Url, "", Form("SELECT * FROM TABLE_ABSENTE", false)));
    }

    [Fact]
    public async Task CallApiAddsTheCryptedKeyOnlyWhenAbsent()
    {
        using Listener listener = new();
        Assert.Equal("réponse", await Http.CallApi(listener.Url, "Server=x", new() { ["query"] = "q" }));
        // With no "key" field, CallApi adds one holding General.Crypt of its second argument,
        // URL-encoded; Contains is used because the body also carries query=q.
        Assert.Contains("key=" + WebUtility.UrlEncode(General.Crypt("Server=x")), listener.LastBody);
        await Http.CallApi(listener.Url, "Server=x", new() { ["key"] = "k" });
        // A key that is already present is sent as given, with nothing added or replaced.
        Assert.Equal("key=k", listener.LastBody);
    }

    [Fact]
    public async Task CallApiTurnsFailuresIntoErrText()
    {
        using Listener listener = new() { Status = 500 };
        // A 500 answer gives this fixed text, while a refused connection gives some other "ERR:"
        // text, so callers can rely only on the prefix.
        Assert.Equal("ERR:Erreur de communication", await Http.CallApi(listener.Url, "", new() { ["key"] = "k" }));
        Assert.StartsWith("ERR:", await Http.CallApi("http://127.0.0.1:1/", "", new() { ["key"] = "k" }));
    }

    [Fact]
    public async Task GetsBytesAndStreamsOrNull()
    {
        using Listener listener = new() { Body = [1, 2, 3] };
        Assert.Equal([1, 2, 3], Http.GetByteFromAPI(listener.Url));
        using (Stream stream = (await Http.HttpGetStream(listener.Url))!)
            Assert.Equal([1, 2, 3], General.GetBytesFromStream(stream));
        listener.Status = 404;
        Assert.Null(await Http.HttpGetBytes(listener.Url));
        Assert.Null(await Http.HttpGetStream("http://127.0.0.1:1/"));
    }

    [Fact]
    public async Task GetsAStringWithTheSqAuthorizationOrNull()
    {
        using Listener listener = new();
        Assert.Equal("réponse", Http.GetStringFromAPI(listener.Url, "jeton"));
        Assert.Equal("Sq jeton", listener.LastAuthorization);
        Assert.Null(await Http.HttpGetString("", "jeton"));
        listener.Status = 404;
        Assert.Null(await Http.HttpGetString(listener.Url, "jeton"));
    }

    [Fact]
    public async Task PostGivesTheBodyWhateverTheStatusOrTheRequestError()
    {
        using Listener listener = new() { Status = 500, Body = Encoding.UTF8.GetBytes("refusé") };
        // HttpPost hands back the body of a 500 answer instead of null or an error text, and the
        // JSON goes out as the raw request body.
        Assert.Equal("refusé", Http.HttpPost(listener.Url, "{\"a\":1}", "jeton"));
        Assert.Equal("{\"a\":1}", listener.LastBody);
        Assert.Equal("Sq jeton", listener.LastAuthorization);
        Assert.StartsWith("ERR:", await Http.HttpPostString("http://127.0.0.1:1/", "", "jeton"));
    }

    /// <summary>A UI thread's context: what is posted to it waits for that thread, which is blocked in the call.</summary>
    sealed class BlockedUiThread : SynchronizationContext
    {
        /// <summary>
        /// Dropping every callback means a continuation scheduled back onto this context never
        /// runs, as on a UI thread that is blocked waiting for the call.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task PostReturnsWhenCalledFromAUiThread()
    {
        using Listener listener = new();
        Task<string> post = Task.Run(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedUiThread());
            return Http.HttpPost(listener.Url, "{}", "jeton");
        });
        // If HttpPost waited for a continuation on the captured context it would never return, so
        // the ten second delay wins WhenAny and the test fails instead of hanging.
        Assert.Same(post, await Task.WhenAny(post, Task.Delay(10000)));
        Assert.Equal("réponse", await post);
    }

    [Fact]
    public void DownloadFileWritesTheBytesAndKeepsTheFileOnFailure()
    {
        using Listener listener = new() { Body = [7, 8] };
        string file = Path.GetTempFileName();
        Http.DownloadFile(listener.Url, file);
        Assert.Equal([7, 8], File.ReadAllBytes(file));
        listener.Status = 404;
        // The failed download leaves the earlier bytes in place, so a 404 neither truncates nor
        // overwrites the target file.
        Http.DownloadFile(listener.Url, file);
        Assert.Equal([7, 8], File.ReadAllBytes(file));
        File.Delete(file);
    }
}
