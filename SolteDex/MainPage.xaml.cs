/*
 * Home page that lists actions and shows the connection status read from preferences. Each
 * navigation to the page rebuilds GF.Pold from the stored Ws value and colours LblServer green or
 * red. Lv_ItemSelected opens the scan page only when that label is green, so the label colour
 * links the status check to the menu.
 */
using PridaRen;

namespace SolteDex;

public partial class MainPage : ContentPage
{
	public List<Action> Actions { get; set; } = new List<Action>();
	private Flash2 Flash2;

	public MainPage()
	{
		InitializeComponent();
		Actions.Add(new Action("scan.jpg", "Scan"));
		Actions.Add(new Action("", ""));
		Lv.ItemsSource = Actions;
		Lv.SelectedItem = null;
	}
	private void ContentPage_Loaded(object sender, EventArgs e)
	{
		Window.Width = WidthRequest;
		Window.Height = HeightRequest;
		Window.Title = "Séquoia Mobility";
		Window.X = 50;
		Window.Y = 50;
	}

	private void ContentPage_NavigatedTo(object? sender, NavigatedToEventArgs e)
	{
		var s = Preferences.Get("Ws", "");
		// An empty Ws value means nothing is stored yet, so a parameterless PolyData is set and
		// the user is told to configure the connection.
		if (s == "")
		{
			LblServer.Text = "\r\nVous devez configurer votre connexion en cliquant sur l'icône à gauche de l'écran";
			LblServer.TextColor = Colors.Red;
			GF.Pold = new PolyData();
		}
		else
		{
			// The stored value holds parts joined by Ð; the first two become PolyData arguments,
			// with 5000 as the third.
			string[] split = s.Split("Ð");
			GF.Pold = new PolyData(split[0], split[1], 5000);

			// A Username that starts with ERR: is shown as a failed connection in red.
			if (GF.Pold.Username.StartsWith("ERR:"))
			{
				LblServer.Text = "Serveur non connecté\r\n" + GF.Pold.Username;
				LblServer.TextColor = Colors.Red;
			}
			else
			{
				LblServer.Text = "Serveur connecté\r\nBonjour " + GF.Pold.Username;
				LblServer.TextColor = Colors.Green;
			}
		}
	}

	private void Button_Clicked(object sender, EventArgs e)
	{
		Navigation.PushModalAsync(new Connexion(GF.Pold), false);
	}

	private async void Lv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
	{
		if (LblServer.TextColor == Colors.Green)
		{
			// Only the first action opens a page; Flash2 is created on first use and the same
			// instance is pushed afterwards.
			if (e.SelectedItemIndex == 0)
				await Navigation.PushModalAsync(Flash2 ??= new Flash2());
		}
		// Clearing the selection lets the same row be tapped again.
		Lv.SelectedItem = null;
	}

}

public class Action
{
    public Action(string imageSource, string title)
    {
        ImageSource = imageSource;
        Title = title;
    }

    public string ImageSource { get; set; }
    public string Title { get; set; }
}
