/*
 * Drives the procedures page with a saved valid key: "pick 2 Scan" on MainPage opens it, and "pick
 * 3" chooses a procedure whose controls are numbered from 5. Completing a field checks it and
 * shows an OK:, ATT: or ERR: line in Green, Orange or Red. OK and ATT move the cursor on, while
 * ERR empties the field and keeps the cursor there; completing the last field submits. Each Run
 * restarts the app, but a later Run of the same Phone keeps the last procedure and the help
 * setting.
 */
using System.Security.Cryptography;

namespace SolteDex.Tests;

/// <summary>The procedures page, opened from MainPage's "Scan" row, on the stand-in's seed data.</summary>
public class Flash2Tests
{
    const string Open = "pick 2 Scan";
    const string Inventory = "pick 3 Inventaire";

    [Fact]
    public void ThePickerListsTheProceduresAndRemembersTheLastOne()
    {
        using Phone phone = new(Phone.Key);
        Assert.Contains("[3] Picker \"\": Inventaire | Reception Colis\n", phone.Run(Open, "pick 3 Reception Colis")[1]);
        Assert.Contains("[3] Picker \"Reception Colis\"", phone.Run(Open)[1]);
    }

    [Fact]
    public void PickingAProcedureBuildsItsFields()
    {
        using Phone phone = new(Phone.Key);
        string screen = phone.Run(Open, "pick 3 Reception Colis")[2];
        // Each field shows its label, a dot in its status colour, a grey help line, then the
        // control with its keyboard kind in braces and <cursor> on the active field.
        Assert.Contains("Colis\n. [Red]\nNuméro du colis reçu [Gray]\n[5] Entry \"\" {Chat} <cursor>\n", screen);
        Assert.Contains("Photo\n. [Red]\nTouchez deux fois pour photographier le colis [Gray]\n[6] Image accapp.jpg (double tap)\n", screen);
    }

    [Fact]
    public void CompletingAFieldChecksItAndMovesTheCursor()
    {
        using Phone phone = new(Phone.Key);
        // Commands come in type/enter pairs, so screens[4], [6], [8] and [10] show the checks of
        // D09, D01, A200 and abc.
        var screens = phone.Run(Open, Inventory, "type 5 D09", "enter 5", "type 5 D01", "enter 5", "type 6 A200", "enter 6", "type 7 abc", "enter 7");
        Assert.Contains("Dépôt\n. [Red]\nERR:Dépôt inconnu [Red]\nChoisissez le dépôt inventorié [Gray]\n[5] Entry \"\" <cursor>\n", screens[4]);
        Assert.Contains("Dépôt\n. [Green]\nOK:Dépôt Nord [Green]\n", screens[6]);
        Assert.Contains("[6] Entry \"\" {Plain} <cursor>\n", screens[6]);
        Assert.Contains("Article\n. [Orange]\nATT:Sans stock : Ecrou M8 [Orange]\n", screens[8]);
        Assert.Contains("[7] Entry \"\" {Numeric} <cursor>\n", screens[8]);
        Assert.Contains("Quantité\n. [Red]\nERR:Vous devez saisir une valeur numérique [Red]\nQuantité comptée [Gray]\n[7] Entry \"\" {Numeric} <cursor>\n", screens[10]);
    }

    [Fact]
    public void SuggestionListsFilterCompleteAndFollowTheFieldTheyDependOn()
    {
        using Phone phone = new(Phone.Key);
        var screens = phone.Run(Open, Inventory, "type 5 Sud", "pick 6 D02", "type 6 0", "pick 7 B300");
        // Typing "Sud" lists the matching depots as control 6, which shifts the article entry;
        // after D02 is picked, the article list offers only B300.
        Assert.Contains("[6] List\n    - D02 | Dépôt Sud\nArticle", screens[3]);
        Assert.Contains("OK:Dépôt Sud [Green]\n", screens[4]);
        Assert.Contains("[7] List\n    - B300 | Rondelle\nQuantité", screens[5]);
        Assert.Contains("OK:Rondelle [Green]\n", screens[6]);
    }

    [Fact]
    public void CompletingTheLastFieldSubmitsAndEmptiesTheFieldsNotKept()
    {
        using Phone phone = new(Phone.Key);
        var screens = phone.Run(Open, Inventory, "type 5 D01", "enter 5", "type 6 A100", "enter 6", "type 7 5", "enter 7",
            "type 6 A100", "enter 6", "type 7 0", "enter 7");
        Assert.Contains("OK:Article A100 : 5 enregistré [Green]\n", screens[8]);
        // After submitting, the depot keeps D01 while the article and quantity are emptied and the
        // cursor returns to the article.
        Assert.Contains("[5] Entry \"D01\"\n", screens[8]);
        Assert.Contains("[6] Entry \"\" {Plain} <cursor>\n", screens[8]);
        Assert.Contains("[8] Entry \"\" {Numeric}\n", screens[8]);
        Assert.Contains("ATT:Article A100 compté à zéro [Orange]\n", screens[12]);
    }

    [Fact]
    public void HelpLinesAreShownOrHiddenAndRemembered()
    {
        using Phone phone = new(Phone.Key);
        var screens = phone.Run(Open, Inventory, "tap 4");
        Assert.Contains("Choisissez le dépôt inventorié [Gray]", screens[2]);
        Assert.DoesNotContain("Choisissez le dépôt inventorié", screens[3]);
        // Hidden help stays hidden when the page is opened again in a new Run.
        Assert.DoesNotContain("Choisissez le dépôt inventorié", phone.Run(Open)[1]);
    }

    [Fact]
    public void ScanFillsTheFieldWithTheCursor()
    {
        using Phone phone = new(Phone.Key);
        // "tap 2" opens the scanner and "show" answers it, so each even screen shows the field
        // that held the cursor, now filled in.
        var screens = phone.Run(Open, Inventory, "tap 2", "show D01", "tap 2", "show A100", "tap 2", "show 3", "tap 2", "show A200");
        Assert.Contains("[5] Entry \"D01\"\n", screens[4]);
        Assert.Contains("OK:Vis 4x40 [Green]\n", screens[6]);
        Assert.Contains("OK:Article A100 : 3 enregistré [Green]\n", screens[8]);
        Assert.Contains("ATT:Sans stock : Ecrou M8 [Orange]\n", screens[10]);
        screens = phone.Run(Open, "pick 3 Reception Colis", "type 5 COL7", "enter 5", "tap 2", "show A100");
        // After COL7 the cursor is on the photo field, so scanning text there raises an alert.
        Assert.Contains("(alert) Séquoia Mobility: ", screens[6]);
    }

    [Fact]
    public void APhotoFieldSendsThePhotosBytes()
    {
        using Phone phone = new(Phone.Key);
        string photo = Path.Combine(AppContext.BaseDirectory, "photo.jpg");
        var screens = phone.Run(Open, "pick 3 Reception Colis", "type 5 COL7", "enter 5", "photo " + photo, "tap2 6");
        byte[] bytes = File.ReadAllBytes(photo);
        // The MD5 of the file in the OK line shows that the photo's exact bytes were sent.
        Assert.Contains($"OK:Colis COL7 reçu, photo {Convert.ToHexStringLower(MD5.HashData(bytes))} [Green]\n", screens[6]);
        Assert.Contains($"[6] Image photo {bytes.Length} bytes (double tap)", screens[6]);
    }

    [Fact]
    public void TheLogoClosesThePage()
    {
        using Phone phone = new(Phone.Key);
        string screen = phone.Run(Open, "tap 1")[2];
        Assert.Contains("--- MainPage ---", screen);
        Assert.Contains("Serveur connecté / Bonjour soltedex [Green]", screen);
    }
}
