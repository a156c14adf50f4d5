using PridaRen;

namespace SolteDex;

public partial class Connexion : ContentPage
{

    /// <summary>
    /// Each TestConnexion call reassigns this, so afterwards it refers to a new PolyData, not the
    /// one passed in.
    /// </summary>
    public PolyData Pold;

    public Connexion(PolyData pold)
	{
		InitializeComponent();

        Pold = pold;

        entUrl.Text = Pold.ApiUrl;
        entKey.Text = Pold.ApiKey;
    }

    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
        if (TestConnexion(entUrl.Text, entKey.Text))
        {
            Preferences.Set("Ws", entUrl.Text + "Ð" + entKey.Text);
            Pold.ApiUrl = entUrl.Text;
            Pold.ApiKey = entKey.Text;
            await Navigation.PopModalAsync();
        }
    }

    private bool TestConnexion(string url, string key)
    {
        // Empty strings pass here; a null field fails without updating the label.
        if(url == null || key == null) return false;

        Pold = new(url, key, 5000);

        // On teste l'accès
        string? result = Pold.Username;
        // Success depends only on this prefix; a null Username would throw here.
        if (!result.StartsWith("ERR:"))
        {
            lbl_test.Text = "Connecté au serveur";
            lbl_test.TextColor = Colors.YellowGreen;
            return true;
        }
        else
        {
            lbl_test.Text = "Paramètres de connexion incorrect\r\n" + result;
            lbl_test.TextColor = Colors.Red;
            return false;
        }
    }

    private async void BtnCancel_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private void BtnQRCode_Clicked(object sender, EventArgs e)
    {
        var CB = new CB_QR();

        // Runs before the scanner page pops and re-tests the fields even when no value matched.
        CB.CbReadEvent += new CB_QR.CBRead((Result) =>
        {
            foreach (var res in Result)
            {
                // QR payload is "SolteDex_API;url;key"; the first matching value wins.
                if(res.StartsWith("SolteDex_API"))
                {
                    string[]? Data = res.Split(";");
                    if (Data.Length < 3) continue;
                    entUrl.Text = Data[1];
                    entKey.Text = Data[2];
                    break;
                }
            }
            // The outcome only updates the label; nothing is saved until OK.
            TestConnexion(entUrl.Text, entKey.Text);
        });

        Navigation.PushModalAsync(CB);
    }

    private void Url_TextChanged(object sender, TextChangedEventArgs e)
    {
        // On pourrait scanner un code QrCode pour remplir les 2 entrys
        if(entUrl.Text.StartsWith("SolteDex_API"))
        {
            string[]? sp = entUrl.Text.Split(";");
            if (sp.Length < 3) return;
            entUrl.Text = sp[1];
            entKey.Text = sp[2];
        }
    }

    private void Url_Unfocused(object sender, FocusEventArgs e)
    {
        if(entUrl.Text == null) return;

        if(!entUrl.Text.StartsWith("http"))
        {
            entUrl.Text = "http://" + entUrl.Text;
        }
    }
}
