/*
 * Checks MainPage's status line with no saved connection, a valid key and a refused key, and that
 * the Scan row opens Flash2 only once connected.
 */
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
        // The newlines make the status match a whole screen line.
        Assert.Contains("\n" + status + "\n", phone.Run()[0]);
    }

    [Fact]
    public void TheScanRowOpensTheProceduresOnlyWhenConnected()
    {
        using Phone phone = new();
        var screens = phone.Run("pick 2 Scan", "tap 1", "type 1 " + Phone.Url, "type 2 " + Phone.Key, "tap 3", "pick 2 Scan");
        // Without a connection, the Scan row leaves MainPage on screen.
        Assert.Contains("--- MainPage ---", screens[1]);
        Assert.Contains("--- Flash2 ---", screens[6]);
    }
}
