/*
 * Builds a data-driven capture page: a picker lists the procedures whose SYS_LISTE_ET name starts
 * with "Flash", and choosing one builds one input row per SYS_LISTE line of that procedure. Each
 * FlashEntry keeps its DataRow, and the table gains an "__object__" column pointing back to the
 * entry, so Ent_Completed can walk every row. Completing a field runs that row's LIBRE_1 check
 * query, colours the result, refreshes dependent suggestion lists and moves focus to the next row.
 * Completing the last row runs the procedure "Flash_" + name with every field as a parameter, then
 * clears the rows not flagged BOOL_1. The shared GF.StopEvt flag suppresses these handlers while
 * code, rather than the user, is changing text.
 */
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using static Microsoft.Maui.ApplicationModel.Permissions;
using static PridaRen.General;

namespace SolteDex;

public partial class Flash : ContentPage
{
    /// <summary>
    /// Entry that receives scanned codes and focus restores; set by Ent_Focused and by the focus
    /// moves in Ent_Completed.
    /// </summary>
    FlashEntry CurrentEntry;
    readonly Picker PicFlash;
    readonly Label LblResult;
    readonly VerticalStackLayout VSL;
    bool ViewHelp = true;
    Thickness Thi = new Thickness(5, 0, 0, 0);

    public Flash()
    {
        InitializeComponent();
        NavigatedFrom += Flash_NavigatedFrom;

        Grid GT = new() { Margin = 5 };
        Body.Add(GT);
        GT.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 64 });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 64 });

        ImageButton BtnReturn = new() { Source = "logo.png", WidthRequest = 54, HeightRequest = 54 };
        BtnReturn.Clicked += BtnReturn_Clicked;
        GT.Add(BtnReturn);
        Label La1 = new() { Text = "Séquoia Flash", FontSize = GF.FontSizeTitle, Margin = Thi, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
        GT.Add(La1, 1, 0);
        Button B1 = new() { Text = "Scan", TextColor = Colors.Red, BackgroundColor = BackgroundColor };
        B1.Clicked += BtnFlash_Clicked;
        GT.Add(B1, 2, 0);

        Body.Add(new Label { BackgroundColor = Colors.LightBlue, HeightRequest = 3 });

        GT = new() ;
        Body.Add(GT);
        GT.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 130 });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 64 });

        Label La2 = new() { Text = "Procédure", Margin = Thi, VerticalOptions = LayoutOptions.Center };
        GT.Add(La2);
        PicFlash = new Picker { HorizontalTextAlignment = TextAlignment.Center };
        PicFlash.SelectedIndexChanged += PicFlash_SelectedIndexChanged;
        GT.Add(PicFlash, 1, 0);
        // Read before LoadParameter builds rows, because each help label's visibility is fixed
        // from ViewHelp when the row is created.
        ViewHelp = Preferences.Get("Flash_ViewHelp", true);
        Button B2 = new Button { Text = "?", HorizontalOptions = LayoutOptions.Center, BackgroundColor = this.BackgroundColor, TextColor = PicFlash.TextColor };
        B2.Clicked += BtnHelp_Clicked;
        GT.Add(B2, 2, 0);

        Body.Add(new Label { BackgroundColor = Colors.LightBlue, HeightRequest = 3 });

        LblResult = new() { HorizontalTextAlignment = TextAlignment.Center, FontSize=GF.FontSizeSubTitle };
        Body.Add(LblResult);

        VSL = new VerticalStackLayout();
        Body.Add(VSL);

        LoadList();
        // Restoring the saved procedure raises SelectedIndexChanged, which builds the rows; if the
        // saved name is not in the list, nothing is selected and no rows appear.
        PicFlash.SelectedItem = Preferences.Get("Flash_Procedure", "");
    }

    private void Flash_NavigatedFrom(object sender, NavigatedFromEventArgs e)
    {
        // When navigation leaves this page, the last focused entry is focused again.
        CurrentEntry?.Focus();
    }
    async void BtnReturn_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
    void BtnFlash_Clicked(object sender, EventArgs e)
    {
        CB_QR Page = new CB_QR();
        // Only the first scanned value is used; it goes into the focused entry and is processed
        // exactly as if the user had pressed Enter there.
        Page.CbReadEvent += (Result) =>
        {
            if (Result.Count == 0 || CurrentEntry == null) { return; }
            CurrentEntry.Text = Result[0];
            Ent_Completed(CurrentEntry, null);
            return;
        };

        Navigation.PushModalAsync(Page);
    }
    void BtnHelp_Clicked(object sender, EventArgs e)
    {
        ViewHelp = !ViewHelp;
        Preferences.Set("Flash_ViewHelp",ViewHelp);
        // The rows are rebuilt to show or hide the help text, so typed values are lost except
        // those restored from Preferences for BOOL_1 rows.
        LoadParameter();
    }
    private void PicFlash_SelectedIndexChanged(object sender, EventArgs e)
    {
        Preferences.Set("Flash_Procedure", PicFlash.SelectedItem.ToString());
        LoadParameter();
    }
    void LoadList()
    {
        DataTable DT=GF.Pold.GetDataQuery("SELECT SYS_LISTE_ET FROM SYS_LISTE_ET WHERE SYS_LISTE_ET LIKE 'Flash%'","",false,false,false,null,240,false,false);

        if (DT != null)
        {
            foreach(DataRow DR in DT.Rows)
            {
                string ET=   (string)(DR[0] == DBNull.Value ? "" : DR[0]);
                // Picker text is the list name without the "Flash_" prefix and with spaces for
                // underscores, e.g. "Flash_Stock_In" shows as "Stock In"; LoadParameter reverses
                // this to query the list.
                if (ET != "") { PicFlash.Items.Add(ET.Replace("Flash_","").Replace("_"," ")); }    
            }
        }
    }
    void LoadParameter()
    {
        VSL.Children.Clear();
        // Kept set while rows are built so text set during construction does not trigger
        // suggestion filtering or completion.
        GF.StopEvt = true;

        string ET = (string)PicFlash.SelectedItem;
        if (ET == null) { return; }

        DataTable DT = GF.Pold.GetDataQuery("SELECT * FROM SYS_LISTE WHERE SYS_LISTE = 'Flash_" + ET.Replace(" ", "_") + "' ORDER BY CODIFICATION", "", false, false, false, null, 240, false, false);
        if (DT != null)
        {
            // Links each row to its entry; image rows leave this column DBNull, so later loops
            // test the type before using it.
            DT.Columns.Add("__object__", typeof(FlashEntry));
            bool Focus = false;
            foreach (DataRow DR in DT.Rows)
            {
                Grid GT = new Grid() { Margin = 5 };
                VSL.Add(GT);
                GT.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                GT.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                GT.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 130 });
                GT.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                GT.ColumnDefinitions.Add(new ColumnDefinition { Width = 32 });

                Label La1 = new() { Text = DR["CODIFICATION_TEXTE"].ToString(), VerticalOptions=LayoutOptions.Center };
                GT.Add(La1);
                // The red dot is the status marker passed to FlashEntry as GreenRed; it turns
                // green, orange or red with the check result.
                Label La3 = new() { VerticalOptions = LayoutOptions.Center,Text=".", FontSize=GF.FontSizeTitle,FontAttributes=FontAttributes.Bold,TextColor=Colors.Red };
                GT.Add(La3,2,0);

                // Hidden result line of the row, shown by Ent_Completed once a check returns text.
                Label La2 = new() { IsVisible=false };
                Grid.SetColumnSpan(La2, 3);
                GT.Add(La2, 0, 1);

                Label La5 = new() { Text = DR["OBSERVATION"].ToString(), TextColor = Colors.Gray,FontAttributes=FontAttributes.Italic, IsVisible = ViewHelp };
                Grid.SetColumnSpan(La5, 3);
                GT.Add(La5, 0, 2);

                // LIBRE_3 selects the row kind: "Image" gives a photo field, any other value gives
                // an entry whose keyboard matches the name, and unknown values keep the default
                // keyboard.
                if (DR["LIBRE_3"].ToString() == "Image")
                {
                    Image IM = new Image { Source = "accapp.jpg", WidthRequest = 280, HeightRequest = 280 };
                    GT.Add(IM, 1, 0);

                    // A double tap opens the camera and replaces the placeholder image with the
                    // captured photo.
                    TapGestureRecognizer Gest = new TapGestureRecognizer() { NumberOfTapsRequired = 2 };
                    Gest.Tapped += (object s, TappedEventArgs e) =>
                    {
                        TakePhoto((Image)s);
                    };

                    IM.GestureRecognizers.Add(Gest);
                }
                else
                {
                    FlashEntry Ent = new FlashEntry(La2, La3, DR) ;
                    if(DR["LIBRE_3"].ToString()=="Numeric") { Ent.Keyboard = Keyboard.Numeric;}
                    else if (DR["LIBRE_3"].ToString() == "Chat") { Ent.Keyboard = Keyboard.Chat;}
                    else if (DR["LIBRE_3"].ToString() == "Telephone") { Ent.Keyboard = Keyboard.Telephone;}
                    else if (DR["LIBRE_3"].ToString() == "Url") { Ent.Keyboard = Keyboard.Url; }
                    else if (DR["LIBRE_3"].ToString() == "Plain") { Ent.Keyboard = Keyboard.Plain; }

                    Ent.Completed += Ent_Completed;
                    Ent.Focused += Ent_Focused;
                    Ent.TextChanged += Ent_TextChanged;

                    // Suggestions is null when LIBRE_2 is empty, so only rows with a suggestion
                    // query get the list view under the entry.
                    if (Ent.Suggestions == null)
                    {
                        GT.Add(Ent, 1, 0);
                    }
                    else
                    {
                        GT.Add(new VerticalStackLayout() { Children={Ent,Ent.CV_Suggestions } },1,0);
                    }

                    DR["__object__"] = Ent;

                    // Only the first entry row created gets the initial focus.
                    if (!Focus)
                    {
                        Ent.Focus();
                        Focus = true;
                    }
                }
            }
        }

        // Rows flagged BOOL_1 = 1 get their last value back from Preferences, using the key
        // Ent_Completed writes, and are then completed so their check runs again.
        foreach (DataRow DR in DT?.Select("BOOL_1 = 1") ?? Array.Empty<DataRow>())
        {
            if (DR["__object__"] is not FlashEntry Ent) continue;
            GF.StopEvt = true;
            // StopEvt is held only while the text is set, so the suggestion filter stays quiet but
            // the following Ent_Completed call is not skipped.
            Ent.Text = Preferences.Get($"Flash_{DR["SYS_LISTE"]}_{DR["VALEUR"]}",null); 
            GF.StopEvt = false;
            if ((Ent.Text ?? "") != "") { Ent_Completed(Ent, null); }
        }

        GF.StopEvt = false;
    }
    private void Ent_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
    private void Ent_Focused(object sender, FocusEventArgs e)
    {
        CurrentEntry = (FlashEntry)sender;
    }
    private void Ent_Completed(object sender, EventArgs e)
    {
        // Also stops re-entry: setting Text or focus inside this method would otherwise run it
        // again.
        if (sender == null | GF.StopEvt) { return; }
        GF.StopEvt = true;
        FlashEntry Ent = (FlashEntry)sender;
        if(Ent.CV_Suggestions != null)
        {
            Ent.CV_Suggestions.IsVisible = false;
        }

        // A failed numeric check empties the entry and keeps focus there, so the user cannot move
        // on with a bad value.
        if (Ent.Keyboard==Keyboard.Numeric)
        {
            if (!IsNumeric(Ent.Text))
            {
                Ent.Result.Text = "ERR:Vous devez saisir une valeur numérique"; Ent.Result.TextColor = Colors.Red;Ent.GreenRed.TextColor = Colors.Red;
                Ent.Text = "";Ent.Focus();
                GF.StopEvt = false; Ent.Result.IsVisible = true; return;
            }
        }

        DataRow DR = Ent.Dr;

        string SQL = (string)(DR["LIBRE_1"] == DBNull.Value ? "" : DR["LIBRE_1"]);
        // The typed value replaces {NewValue} with its single quotes doubled, e.g. O'Hara becomes
        // O''Hara inside the SQL literal.
        SQL=SQL.Replace("{NewValue}", (Ent.Text ?? "").Replace("'", "''"));

        if (SQL != "")
        {
            SQL = GF.SQLReplaceOtherValue(SQL, DR.Table);

            // The scalar text sets the status: "ERR:" is red and clears the entry for retyping,
            // "ATT:" is orange, anything else is green and focus moves on.
            Ent.Result.Text = (string)GF.Pold.GetDataScalar(SQL, false, false, 0);
            if ((Ent.Result.Text ?? "").StartsWith("ERR:")) { Ent.Result.TextColor = Colors.Red;Ent.GreenRed.TextColor = Colors.Red;
                Ent.Text=""; Ent.Focus();GF.StopEvt = false; Ent.Result.IsVisible = true; return;
            }
            else { Ent.Result.TextColor = (Ent.Result.Text ?? "").StartsWith("ATT:") ? Colors.Orange : Colors.Green; Ent.GreenRed.TextColor = Ent.Result.TextColor; }
        }
        else { Ent.Result.Text =""; Ent.Result.TextColor = Colors.Green; Ent.GreenRed.TextColor = Colors.Green; }

        // Rows flagged by BOOL_1 keep their value in Preferences under Flash_{SYS_LISTE}_{VALEUR},
        // the key LoadParameter reads back.
        if ((bool)Isnull(DR["BOOL_1"],true)) { Preferences.Set($"Flash_{DR["SYS_LISTE"]}_{DR["VALEUR"]}", Ent.Text); }

        foreach (DataRow DRT in DR.Table.Rows)
        {
            if (DRT["__object__"].GetType()== typeof(FlashEntry))
            {
                Ent = (FlashEntry)DRT["__object__"];
                
                // An entry whose suggestion query contains {VALEUR} of the row just completed
                // reloads its list, so suggestions can depend on earlier answers.
                if (Ent.SqlSuggestions.Contains("{" + DR["VALEUR"].ToString()+ "}"))
                {
                    Ent.LoadSuggestions();
                }
            }
        }

        int Inx = DR.Table.Rows.IndexOf(DR);
        if (Inx < DR.Table.Rows.Count  - 1)
        {
            // If the next row is an image, the DBNull cast fails and is ignored, so focus stays on
            // the current entry.
            try { CurrentEntry= (FlashEntry)DR.Table.Rows[Inx + 1]["__object__"] ?? CurrentEntry; } catch { }
            CurrentEntry.Focus();
        }
        else
        {
            // The last row was completed, so the whole procedure is submitted.
            string EV = (string)PicFlash.SelectedItem;
            string SQLF = "EXEC Flash_" + EV.Replace(" ", "_") + " ";

            bool Focus = false;
            foreach (DataRow DRT in DR.Table.Rows)
            {
                Ent = DRT["__object__"] as FlashEntry;
                // Each row adds VALEUR = 'text', e.g. "EXEC Flash_Stock_In LOT = 'A1', QTY = '5',
                // "; image rows send an empty string.
                SQLF += $"{DRT["VALEUR"]} = '{(Ent?.Text ?? "").Replace("'", "''")}', ";
            }

            // Substring drops the trailing ", " left by the loop before running the statement.
            LblResult.Text =(string) GF.Pold.GetDataScalar(SQLF.Substring(0, SQLF.Length - 2), false, false, 0);
            LblResult.TextColor = (LblResult.Text ?? "").StartsWith("ERR:") ? Colors.Red  : (LblResult.Text ?? "").StartsWith("ATT:") ? Colors.Orange: Colors.Green;

            foreach (DataRow DRT in DR.Table.Rows)
            {
                Ent = DRT["__object__"] as FlashEntry;
                if (Ent == null) continue;
                // Non-BOOL_1 rows are reset for the next record and the first of them gets focus;
                // BOOL_1 rows keep their values.
                if (!(bool)Isnull(DRT["BOOL_1"],false))
                {
                    Ent.Text = "";
                    Ent.Result.Text = "";
                    Ent.Result.TextColor = Colors.Red;
                    Ent.GreenRed.TextColor = Colors.Red;
                    if (!Focus) { Ent.Focus(); CurrentEntry = Ent;Focus = true; }
                }
                Ent.Result.IsVisible = false;
            }
        }
        GF.StopEvt = false;

        ((FlashEntry)sender).Result.IsVisible = (((FlashEntry)sender).Result.Text ?? "") != "";
    }

    private async void TakePhoto(Image img)
    {
        try
        {
            FileResult Photo = await MediaPicker.Default.CapturePhotoAsync();
            if(Photo != null) {
                // MediaPicker returns null when no photo is taken, and then the image is left
                // unchanged.
                using var Stream=await Photo.OpenReadAsync();
                byte[] bytes = GetBytesFromStream(Stream);
                // The bytes are kept in memory so the source factory can build a fresh stream each
                // time, after the photo stream is disposed.
                img.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
        }
        catch (Exception ex)
        {
            // Any capture error, such as a denied camera permission, is shown in an alert instead
            // of being thrown.
            await DisplayAlert("Séquoia Mobility", ex.Message, "OK");
        }
    }
}
/// <summary>
/// Entry bound to one SYS_LISTE row, carrying its result label, status marker and, when LIBRE_2
/// holds a query, a filterable suggestion list.
/// </summary>
internal class FlashEntry : Entry
{
    public string SqlSuggestions { get; set; }
    public ObservableCollection<string> Suggestions { get; set; }
    public CollectionView CV_Suggestions { get; set; }
    public Label Result { get; set; }
    public Label GreenRed { get; set; }
    public DataRow Dr { get; set; }
    List<string> Filter;
    /// <summary>
    /// Suggestion handlers are attached in this constructor, before LoadParameter attaches its own,
    /// so on Enter FlashEntry_Completed swaps in the first match before the page's check runs.
    /// </summary>
    public FlashEntry( Label result,Label greenRed,DataRow dr )
    {
        Result = result;
        GreenRed = greenRed;
        Dr = dr;

        SqlSuggestions = dr["LIBRE_2"] == DBNull.Value ? "" : dr["LIBRE_2"].ToString();
        if (SqlSuggestions != "")
        {
            Suggestions = new ObservableCollection<string>();
            CV_Suggestions = new CollectionView { SelectionMode = SelectionMode.Single };
            CV_Suggestions.SelectionChanged += CV_Suggestions_SelectionChanged;
            Unfocused += FlashEntry_Unfocused;
            Completed+=FlashEntry_Completed;
            TextChanged += FlashEntry_TextChanged;
            // A query with no "{" placeholder is loaded at once; one with placeholders waits until
            // Ent_Completed reloads it after the referenced field is filled.
            if (!SqlSuggestions.Contains('{')) { LoadSuggestions(); }
        }

        HorizontalTextAlignment = TextAlignment.Center;
        VerticalTextAlignment= TextAlignment.Center;
    }

    private void FlashEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (GF.StopEvt) { return; }

        // Case-insensitive substring match, e.g. typing "ab" keeps "CABLE" and "Tab".
        Filter = Suggestions.Where((s) => s.Contains(e.NewTextValue,StringComparison.InvariantCultureIgnoreCase)).ToList();
        CV_Suggestions.ItemsSource = Filter;
        CV_Suggestions.IsVisible = Filter.Any();

    }

    private void FlashEntry_Completed(object sender, EventArgs e)
    {
        if (GF.StopEvt) { return; }
        // Pressing Enter takes the first filtered suggestion, if any.
        if (Filter != null && Filter.Count > 0) { Text = Filter[0]; }
    }

    private void FlashEntry_Unfocused(object sender, FocusEventArgs e)
    {
        CV_Suggestions.IsVisible = false;
    }

    public void LoadSuggestions()
    {
        Suggestions.Clear();
        // The query is first passed through GF.SQLReplaceOtherValue with this row's table, the
        // same call used for the check queries.
        DataTable DT = GF.Pold.GetDataQuery(GF.SQLReplaceOtherValue(SqlSuggestions, Dr.Table), "", false, false, false, null, 240, false, false);
        if( DT != null)
        {
            foreach (DataRow DR in DT.Rows)
            {
                Suggestions.Add(DR[0].ToString());
            }
        }
    }

    private void CV_Suggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.Any())
        {
            // Setting Text refilters and can show the list again, so it is hidden afterwards.
            Text = e.CurrentSelection[0].ToString();
            CV_Suggestions.IsVisible = false;
            // Clearing the selection lets the same suggestion be picked again; the empty selection
            // event this raises is ignored by the Any test.
            CV_Suggestions.SelectedItem = null;
        }
    }
}
