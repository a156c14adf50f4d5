namespace SolteDex.Tests;

public class MainPageTests
{
    public const string Prompt = "Vous devez configurer votre connexion en cliquant sur l'icône à gauche de l'écran";

    [Theory]
    [InlineData(null, " / " + Prompt + " [Red]")]
    [InlineData(Phone.Key, "Serveur connecté / Bonjour soltedex [Green]")]
    [InlineData("mauvaise-clé", "Serveur non connecté / ERR:Clé d'API refusée [Red]")]
    public void StartShowsTheConnectionStatus(string? key, string status)
    {
        using Phone phone = new(key);
        Assert.Contains("\n" + status + "\n", phone.Run()[0]);
    }

    [Theory]
    [InlineData("mauvaise-clé", "--- MainPage ---")]
    [InlineData(Phone.Key, "--- Flash2 ---")]
    public void TheScanRowOpensTheProceduresOnlyWhenConnected(string key, string page)
    {
        using Phone phone = new(key);
        Assert.Contains(page, phone.Run("pick 2 Scan")[1]);
    }
}
