/*
 * Runs the Ftp helpers against a local server, each test uploading its files into a new folder
 * with a GUID-based name so tests do not see each other's files.
 */
namespace PridaRen.Tests;

/// <summary>Against the FTP server on 127.0.0.1:21 started by stubs/start.sh.</summary>
public class FtpTests
{
    const string User = "soltedex";
    const string Password = "ftp-secret";

    static string Folder(params string[] files)
    {
        string folder = "t" + Guid.NewGuid().ToString("N");
        using var client = Ftp.GetNewFtpClient("127.0.0.1/", User, Password);
        client.Connect();
        foreach (string file in files) client.UploadBytes([1], $"{folder}/{file}", createRemoteDir: true);
        return folder;
    }

    [Fact]
    public void GetFilesListsTheFilesWithTheExtension()
    {
        string folder = Folder("a.csv", "b.CSV", "c.txt");
        string[] files = Ftp.GetFiles($"ftp://127.0.0.1/{folder}/*.csv", User, Password).Split(Environment.NewLine);
        Assert.Equal([$"127.0.0.1/{folder}/a.csv", $"127.0.0.1/{folder}/b.CSV"], files.Order());
        Assert.Equal(3, Ftp.GetFiles($"ftp://127.0.0.1/{folder}/*.*", User, Password).Split(Environment.NewLine).Length);
        // A wrong password gives null, not an empty listing.
        Assert.Null(Ftp.GetFiles($"ftp://127.0.0.1/{folder}/*.csv", User, "mauvais"));
    }

    [Fact]
    public void DeleteFileSaysWhetherItDeleted()
    {
        string folder = Folder("a.csv");
        Assert.True(Ftp.DeleteFile($"ftp://127.0.0.1/{folder}/a.csv", User, Password));
        // Deleting the same file a second time reports false, and the emptied folder then lists as
        // an empty string.
        Assert.False(Ftp.DeleteFile($"ftp://127.0.0.1/{folder}/a.csv", User, Password));
        Assert.Equal("", Ftp.GetFiles($"ftp://127.0.0.1/{folder}/*.csv", User, Password));
    }

    [Fact]
    public void NamesTheServer()
    {
        Assert.Equal("127.0.0.1/d/a.csv", Ftp.GetValidFtpName("FTP://127.0.0.1/d/a.csv"));
        Assert.Equal("127.0.0.1/d", Ftp.GetValidFtpName("127.0.0.1/d"));
        // The host is the text before the first slash.
        var client = Ftp.GetNewFtpClient("hote/d", "u", "p");
        Assert.Equal("hote", client.Host);
        Assert.Equal("u", client.Credentials.UserName);
    }
}
