/*
 * Drives the Connexion page through Phone. "tap 1" on MainPage opens it; entry 1 holds the address
 * and entry 2 the key, and buttons 3, 4 and 5 validate, cancel and open the QR scanner. screens[i]
 * is the screen after the i-th command, and screens[0] is the start screen.
 */
namespace SolteDex.Tests;

public class ConnexionTests
{
    [Fact]
    public void ValiderWithGoodValuesStoresTheSettingAndCloses()
    {
        using Phone phone = new();
        var screens = phone.Run("tap 1", "type 1 127.0.0.1:5080/", "leave 1", "type 2 demo-key", "tap 3");
        Assert.Contains("[1] Entry \"http://127.0.0.1:5080/\"", screens[3]);
        Assert.Contains("--- MainPage ---", screens[5]);
        Assert.Contains("Serveur connecté / Bonjour soltedex [Green]", screens[5]);
        Assert.Contains("\"Ws\":\"http://127.0.0.1:5080/\\u00D0demo-key\"", phone.Preferences);
    }

    [Fact]
    public void WrongValuesShowTheRedErrorAndThePageStays()
    {
        using Phone phone = new(Phone.Key);
        var screens = phone.Run("tap 1", "type 2 mauvaise-clé", "tap 3");
        Assert.Contains("[1] Entry \"http://127.0.0.1:5080/\"", screens[1]);
        Assert.Contains("[2] Entry \"demo-key\"", screens[1]);
        Assert.Contains("--- Connexion ---", screens[3]);
        Assert.Contains("Paramètres de connexion incorrect / ERR:Clé d'API refusée [Red]", screens[3]);
        // A refused key is never written to the preferences.
        Assert.DoesNotContain("mauvaise", phone.Preferences);
    }

    [Fact]
    public void TheQrTextTypedIntoTheAddressFillsBothFields()
    {
        using Phone phone = new();
        // QR-format text with semicolon-separated parts, typed into the address, is split between
        // both entries.
        var screen = phone.Run("tap 1", "type 1 SolteDex_API;http://127.0.0.1:5080/;demo-key")[2];
        Assert.Contains("[1] Entry \"http://127.0.0.1:5080/\"", screen);
        Assert.Contains("[2] Entry \"demo-key\"", screen);
    }

    [Fact]
    public void AnnulerClosesAndThePromptDoesNotPileUp()
    {
        using Phone phone = new();
        string screen = phone.Run("tap 1", "tap 4", "tap 1", "tap 4")[4];
        Assert.Contains("--- MainPage ---", screen);
        // Two parts after the split means the prompt appears exactly once after the page is closed
        // twice.
        Assert.Equal(2, screen.Split(MainPageTests.Prompt).Length);
    }

    [Fact]
    public void AQrCodeShownToTheScannerFillsAndTestsTheConnection()
    {
        using Phone phone = new();
        var screens = phone.Run("tap 1", "tap 5", "show SolteDex_API;http://127.0.0.1:5080/;demo-key");
        Assert.Contains("--- CB_QR ---", screens[2]);
        Assert.Contains("(camera)", screens[2]);
        Assert.Contains("--- Connexion ---", screens[3]);
        Assert.Contains("[1] Entry \"http://127.0.0.1:5080/\"", screens[3]);
        Assert.Contains("[2] Entry \"demo-key\"", screens[3]);
        // A scanned code fills both entries and tests the connection, while the Connexion page
        // stays open.
        Assert.Contains("Connecté au serveur [YellowGreen]", screens[3]);
    }

    [Fact]
    public void TheScannersAnnulerClosesIt()
    {
        using Phone phone = new();
        Assert.Contains("--- Connexion ---", phone.Run("tap 1", "tap 5", "tap 1")[3]);
    }
}
