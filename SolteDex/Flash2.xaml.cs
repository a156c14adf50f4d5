/*
 * Builds a data-entry form from the list rows of the procedure chosen in the picker and leads the
 * user through it one row at a time. Each row becomes an entry or a photo control, and that
 * control is stored in an extra column of Dt so handlers can go from a row to its control and
 * back. A completed entry is checked by its own scalar query, lookup lists that depend on it are
 * reloaded, and focus moves to the next row. After the last row, a stored procedure runs with
 * every value, and its result is shown. GF.StopEvt is set while the form is built or updated so
 * that programmatic text changes are not handled again.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Data;
using PridaRen;
using System.Text.RegularExpressions;

namespace SolteDex
{
    public partial class Flash2 : ContentPage
    {
        /// <summary>
        /// Name of the column added to Dt that holds each row's control, a LandevikEntry or a
        /// LandevikImage.
        /// </summary>
        private const string Obj = "__object__";
        /// <summary>
        /// Row whose control has focus; scan results are written to its entry, and ValidDatas moves
        /// it forward.
        /// </summary>
        private DataRow CurrentDr;
        /// <summary>
        /// Parameter rows of the selected procedure ordered by CODIFICATION; LoadParameter must
        /// fill it before any handler reads it.
        /// </summary>
        private DataTable Dt;
        /// <summary>
        /// Whether the OBSERVATION help labels are shown; it is saved under "Flash_ViewHelp".
        /// </summary>
        private bool ViewHelp=true;


        public Flash2()
        {
            InitializeComponent();
            // Picker items are list names with "Flash_" removed and underscores shown as spaces,
            // so "Flash_Stock_Out" appears as "Stock Out"; LoadParameter and ValidDatas turn
            // spaces back into underscores to rebuild the name.
            var dt = GF.Pold.GetDataQuery("SELECT SYS_LISTE_ET FROM SYS_LISTE_ET WHERE SYS_LISTE_ET LIKE 'Flash%'");
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // DBNull becomes an empty string, and empty names are not added.
                    string proc = (string)(dr[0] == System.DBNull.Value ? "" : dr[0]);
                    if (proc != "")
                    {
                        PicFlash.Items.Add(proc.Replace("Flash_", "").Replace("_", " "));
                    }
                }
            }
            ViewHelp = Preferences.Get("Flash_ViewHelp", true);
            PicFlash.SelectedItem = Preferences.Get("Flash_Procedure", "");
        }

        private async void BtnReturn_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// Only the first scanned string is used; it goes into CurrentDr's entry and passes through
        /// the same checks as typed text. If the cast or the check throws, the message is shown in
        /// an alert.
        /// </summary>
        private void Scan_Clicked(object sender, EventArgs e)
        {
            var p = new CB_QR();
            p.CbReadEvent += (List<string> Result) =>
            {
                if (Result.Count == 0)
                {
                    return;
                }
                try
                {
                    var ent = (LandevikEntry)CurrentDr[Obj];
                    ent.Entry.Text = Result[0];
                    LandevikEntry_TextCompleted(ent);
                }
                catch (System.Exception ex)
                {
                    DisplayAlert("Séquoia Mobility", ex.Message, "OK");
                }
            };
            Navigation.PushModalAsync(p);
        }

        private void PicFlash_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The choice is saved so the constructor can reselect it on the next open.
            Preferences.Set("Flash_Procedure", PicFlash.SelectedItem.ToString());
            LoadParameter();
        }

        private void LoadParameter()
        {
            // StopEvt stays true while controls are created, so TextCompleted raised during the
            // build is ignored.
            Vsl.Children.Clear();
            GF.StopEvt = true;
            string vFlash = (string)PicFlash.SelectedItem;
            if (vFlash == null)
                return;
            // Row columns drive the form: LIBRE_1 is the check query, LIBRE_2 the lookup query,
            // LIBRE_3 either "image" or the entry's kind, LIBRE_4 the photo resize size, and
            // VALEUR the parameter name.
            Dt = GF.Pold.GetDataQuery($"SELECT * FROM SYS_LISTE WHERE SYS_LISTE = 'Flash_{vFlash.Replace(" ", "_")}' ORDER BY CODIFICATION");
            if (Dt != null)
            {
                Dt.Columns.Add(Obj, typeof(Object));
                Boolean first = false;
                foreach (DataRow dr in Dt.Rows)
                {
                    Grid g = new() { Margin = 5 };
                    Vsl.Add(g);
                    g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    g.ColumnDefinitions.Add(new ColumnDefinition() { Width = 130 });
                    g.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
                    g.ColumnDefinitions.Add(new ColumnDefinition() { Width = 32 });
                    Label lab = new Label() { Text = dr["CODIFICATION_TEXTE"].ToString(), Padding = 7 };
                    g.Add(lab);
                    // The dot stays red until the value passes its check, then turns green, or
                    // orange for a warning.
                    Label lPoint = new Label() { Text = ".", FontSize = GF.FontSizeTitle, FontAttributes = FontAttributes.Bold, TextColor=Colors.Red };
                    g.Add(lPoint,2);
                    Label lMessage = new Label() { IsVisible = false };
                    Grid.SetColumnSpan(lMessage, 3);
                    g.Add(lMessage, 0, 1);
                    lab = new Label() { Text = dr["OBSERVATION"].ToString(), TextColor = Colors.Gray, FontAttributes = FontAttributes.Italic,IsVisible=ViewHelp };
                    Grid.SetColumnSpan(lab, 3);
                    g.Add(lab, 0, 2);
                    if (dr["LIBRE_3"].ToString().ToLower()=="image")
                    {
                        // Tag[0] is the row and Tag[1] the photo as Base64 text, null until a
                        // photo is taken.
                        LandevikImage img = new LandevikImage()
                        {
                            Source = "accapp.jpg",
                            WidthRequest = 280,
                            HeightRequest = 280,
                            Tag=new object[2] { dr,null}
                        };
                        g.Add(img, 1, 0);
                        dr[Obj] = img;
                        // A double tap opens the camera for this row.
                        var tapGestureRecognizer = new TapGestureRecognizer
                        {
                            NumberOfTapsRequired = 2
                        };
                        tapGestureRecognizer.Tapped += (s, e) =>
                        {
                            TakePhoto((LandevikImage)s);
                        };
                        img.GestureRecognizers.Add(tapGestureRecognizer);
                    }
                    else
                    {
                        string sLookUp = dr["LIBRE_2"].ToString();
                        // Tag positions are fixed: message label, status dot, row and lookup
                        // query. LandevikEntry_TextCompleted, LoadList and SQLReplaceOtherValue
                        // read them by index. The second argument is true when the row has a
                        // lookup query.
                        LandevikEntry entry = new LandevikEntry(dr["LIBRE_3"].ToString(), sLookUp != "", false)
                        {
                            Tag = new object[] { lMessage, lPoint, dr, sLookUp }
                        };
                        entry.TextCompleted += LandevikEntry_TextCompleted;
                        Grid gg = new();
                        gg.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                        gg.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
                        var sc = new ScrollView() { Content = entry.List };
                        gg.Add(entry.Entry);
                        gg.Add(sc, 0, 1);
                        g.Add(gg, 1);
                        dr[Obj] = entry;
                        // Only the first entry gets focus, becomes CurrentDr and loads its list at
                        // once; other lists load when a value they reference is completed.
                        if (!first)
                        {
                            entry.Entry.Focus();
                            CurrentDr = dr;
                            LoadList(entry);
                            first = true;
                        }
                    }
                }
            }
            GF.StopEvt = false;
        }

        private void LandevikEntry_TextCompleted(LandevikEntry landevikEntry)
        {
            // Returns while the form is being built or another completion is running, so clearing
            // et.Text below does not start this handler again.
            if (GF.StopEvt) return;
            Label lM = (Label)landevikEntry.Tag[0];
            Label lIp = (Label)landevikEntry.Tag[1];
            DataRow dr = (DataRow)landevikEntry.Tag[2];
            Entry et = landevikEntry.Entry;
            GF.StopEvt = true;
            // Numeric fields are checked before any query; a bad value is cleared and refocused,
            // and focus stays on this row.
            if (et.Keyboard == Keyboard.Numeric)
                if (!General.IsNumeric(et.Text))
                {
                    lM.Text = "ERR:Vous devez saisir une valeur numérique";
                    lM.TextColor = Colors.Red;
                    lIp.TextColor = Colors.Red;
                    et.Text = "";
                    et.Focus();
                    GF.StopEvt = false;
                    lM.IsVisible = (lM.Text != "");
                    return;
                }
            // {NewValue} takes the typed text with quotes doubled, so O'Brien becomes O''Brien.
            // Other {VALEUR} placeholders are then filled from other entries. The scalar result is
            // a message: "ERR:" rejects the value, "ATT:" shows orange, and anything else shows
            // green.
            string sql = dr["LIBRE_1"].ToString().Replace("{NewValue}", et.Text?.Replace("'", "''"));
            if (sql != "")
            {
                sql = SQLReplaceOtherValue(sql, Dt);
                lM.Text = (string)GF.Pold.GetDataScalar(sql);
                if ((lM.Text ?? "").StartsWith("ERR:"))
                {
                    lM.TextColor = Colors.Red;
                    lIp.TextColor = Colors.Red;
                    et.Text = "";
                    et.Focus();
                    GF.StopEvt = false;
                    lM.IsVisible = (lM.Text != "");
                    return;
                }
                lM.TextColor = (lM.Text ?? "").StartsWith("ATT:") ? Colors.Orange : Colors.Green;
                lIp.TextColor = lM.TextColor;
            }
            else
            {
                lM.Text = "";
                lM.TextColor = Colors.Green;
                lIp.TextColor = Colors.Green;
            }
            // Reloads every lookup list whose query names this row's VALEUR in braces; completing
            // the row with VALEUR ART reloads any list whose query contains {ART}.
            foreach (DataRow dr1 in Dt.Rows)
            {
                if (dr1[Obj].GetType() == typeof(LandevikEntry))
                {
                    LandevikEntry entry = (LandevikEntry)dr1[Obj];
                    if (entry.Tag[3].ToString().Contains("{" + dr["VALEUR"] + "}"))
                    {
                        LoadList(entry);
                    }
                }
            }
            // Moves focus on only after the value is accepted.
            ValidDatas(dr);
            GF.StopEvt = false;
            lM.IsVisible = (lM.Text != "");
        }

        /// <summary>
        /// Before the last row, moves CurrentDr to the next row and focuses it when it is an entry;
        /// a photo row waits until TakePhoto calls back here. On the last row, it runs the
        /// procedure and resets the form.
        /// </summary>
        private void ValidDatas(DataRow dr)
        {
            int indexRow = Dt.Rows.IndexOf(dr);
            if (indexRow < Dt.Rows.Count - 1)
            {
                CurrentDr = Dt.Rows[indexRow + 1];
                if (CurrentDr[Obj].GetType() == typeof(LandevikEntry))
                {
                    ((LandevikEntry)CurrentDr[Obj]).Entry.Focus();
                    return;
                }
            }
            else
            {
                // For procedure "Stock Out" with rows A and B, this builds "EXEC Flash_Stock_Out A
                // = 'x', B = 'y', ", and the Substring below cuts the trailing comma and space.
                string sql = "EXEC Flash_" + PicFlash.SelectedItem.ToString().Replace(" ", "_") + " ";
                bool first = false;
                foreach (DataRow dr1 in Dt.Rows)
                {
                    var ctrl = dr1[Obj];
                    if (ctrl.GetType() == typeof(LandevikEntry))
                    {
                        sql += $"{dr1["VALEUR"]} = '{(((LandevikEntry)ctrl).Entry.Text ?? "").Replace("'", "''")}', ";
                    }
                    else if (ctrl.GetType() == typeof(LandevikImage))
                    {
                        // A photo row sends its Base64 text, or an empty value if no photo was
                        // kept.
                        sql += $"{dr1["VALEUR"]} = '{((LandevikImage)ctrl).Tag[1]}', ";
                    }
                }
                LblResult.Text =(string)GF.Pold.GetDataScalar(sql.Substring(0, sql.Length-2));
                LblResult.TextColor = (LblResult.Text ?? "").StartsWith("ERR:") ? Colors.Red : (LblResult.Text ?? "").StartsWith("ATT:") ? Colors.Orange : Colors.Green;
                // Rows whose BOOL_1 is null or 0 are cleared for the next run, and rows with
                // BOOL_1 set keep their values. Photo rows are not reset, and the first cleared
                // entry gets focus.
                foreach (DataRow dr1 in Dt.Select("ISNULL(BOOL_1,0) = 0", "CODIFICATION"))
                {
                    var ctrl = dr1[Obj];
                    if (ctrl.GetType() == typeof(LandevikEntry))
                    {
                        LandevikEntry entry = (LandevikEntry)ctrl;
                        entry.Entry.Text = "";
                        ((Label)entry.Tag[0]).Text = "";
                        ((Label)entry.Tag[0]).IsVisible = false;
                        ((Label)entry.Tag[1]).TextColor = Colors.Red;
                        if (!first)
                        {
                            entry.Entry.Focus();
                            CurrentDr = dr1;
                            first = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilding the form creates new controls, so any typed values are lost.
        /// </summary>
        private void Help_Clicked(object sender, EventArgs e)
        {
            ViewHelp = !ViewHelp;
            Preferences.Set("Flash_ViewHelp", ViewHelp);
            LoadParameter();
        }

        private async void TakePhoto(LandevikImage img)
        {
            try
            {
                // The tapped photo row becomes CurrentDr, so ValidDatas below moves on from it.
                CurrentDr = (DataRow)img.Tag[0];
                Stream stream = null;
                Permission.Camera();
                var photo = await MediaPicker.Default.CapturePhotoAsync();
                if (photo != null)
                {
                    stream = await photo.OpenReadAsync();
                    // PlatformImage reads its stream to the end: it gets a copy of the photo's bytes.
                    byte[] photoBytes = General.GetBytesFromStream(stream);
                    stream.Dispose();
                    // The stream starts as an unresized copy of the photo and is replaced by a
                    // JPEG at quality 0.5 when LIBRE_4 parses as a number. With LIBRE_4 set to
                    // 800, the longer side is at most 800; text that is not a number keeps the
                    // original bytes.
                    stream = new MemoryStream(photoBytes);
                    Microsoft.Maui.Graphics.IImage p = PlatformImage.FromStream(new MemoryStream(photoBytes));
                    if (p != null)
                    {
                        string sResize = CurrentDr["LIBRE_4"].ToString();
                        if (sResize != "")
                        {
                            if (float.TryParse(sResize, out float iResize))
                            {
                                stream = p.Downsize(iResize).AsStream(Microsoft.Maui.Graphics.ImageFormat.Jpeg, 0.5f);
                            }
                        }
                        if (stream!=null)
                        {
                            byte[] fileBytes = General.GetBytesFromStream(stream);
                            // This Base64 text is what ValidDatas passes to the procedure for this
                            // row.
                            img.Tag[1]= Convert.ToBase64String(fileBytes);
                            // The stream factory may be called more than once, so each call wraps the
                            // photo's bytes in a new stream.
                            img.Source = ImageSource.FromStream(() => new MemoryStream(fileBytes));
                        }
                        else
                        {
                            img.Tag[1] = "";
                        }
                        // Photo rows move on like completed entries, but only when the image could
                        // be read.
                        ValidDatas(CurrentDr);
                    }
                }
            }
            catch (System.Exception ex)
            {
                await DisplayAlert("Séquoia Mobility", ex.Message, "OK");
            }
        }

        private void LoadList(LandevikEntry entry)
        {
            // The lookup query is run with its placeholders filled from the current entries.
            entry.LoadList(GF.Pold.GetDataQuery(SQLReplaceOtherValue(entry.Tag[3].ToString(), Dt)));
        }

        /// <summary>
        /// Replaces each {NAME} in sql with the text of the entry whose row has VALEUR NAME, with
        /// quotes doubled. Placeholders with no matching row or with a photo row stay as they are.
        /// A null entry text removes the placeholder, and string.Replace changes every occurrence
        /// of it.
        /// </summary>
        public static String SQLReplaceOtherValue(String sql, DataTable dt)
        {
            // Matches an opening brace, any characters except a closing brace, then the closing
            // brace, such as {ART}.
            Regex regex = new Regex(@"\{[^}]*\}");
            foreach (Match match in regex.Matches(sql).Cast<Match>())
            {
                DataRow[] rows = dt.Select("VALEUR = '" + match.Value.Replace("{", "").Replace("}", "") + "'");
                if (rows.Length==0)
                    continue;
                if (rows[0][Obj].GetType() == typeof(LandevikEntry))
                {
                    sql = sql.Replace(match.Value, ((LandevikEntry)rows[0][Obj]).Entry.Text?.Replace("'", "''"));
                }
            }
            return sql;
        }

    }
}
