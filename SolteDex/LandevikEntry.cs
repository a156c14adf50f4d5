/*
 * Wraps a MAUI Entry with an optional suggestion CollectionView that filters rows of a DataTable
 * as the user types. LoadList turns the table into Items through SetItems, and Entry_TextChanged
 * filters Items by title or description to fill and reveal the list. Completing the entry, from
 * the keyboard or by picking a row, writes a title into the Entry, collapses the list and raises
 * TextCompleted. CreateList must have run, directly or through the constructor, before LoadList is
 * called or any filtering happens.
 */
using System.Data;
using static Microsoft.Maui.Controls.Device;
using static PridaRen.General;

namespace SolteDex
{
    internal class LandevikEntry
    {
        public delegate void TextCompletedEventHandler(LandevikEntry landevikEntry);
        /// <summary>
        /// Raised at the end of each completion with this wrapper, so a handler can read the final
        /// Entry.Text.
        /// </summary>
        public event TextCompletedEventHandler TextCompleted;

        public Entry Entry;
        public CollectionView List;
        public object[] Tag;

        /// <summary>
        /// Unfiltered rows built by SetItems; null until LoadList gets a table with rows, and while
        /// null, typing does not filter.
        /// </summary>
        List<Item> Items;
        /// <summary>
        /// True only while Cv_SelectionChanged runs Entry_Completed, so the picked title is kept
        /// instead of being replaced by the first filtered item.
        /// </summary>
        bool EntryIsListSelection = false;

        public LandevikEntry(string keyboardType, bool withList, bool withImage)
        {
            Entry = new Entry() { IsSpellCheckEnabled = false, ClearButtonVisibility = ClearButtonVisibility.WhileEditing };

            // Matching is case-insensitive; any other value, such as "email", leaves the Entry's
            // default keyboard.
            switch (keyboardType.ToLower())
            {
                case "numeric":
                    Entry.Keyboard = Keyboard.Numeric;
                    break;

                case "chat":
                    Entry.Keyboard = Keyboard.Chat;
                    break;

                case "telephone":
                    Entry.Keyboard = Keyboard.Telephone;
                    break;

                case "url":
                    Entry.Keyboard = Keyboard.Url;
                    break;

                case "plain":
                    Entry.Keyboard = Keyboard.Plain;
                    break;

            }

            if (withList)
            {
                CreateList(withImage);
            }
            Entry.TextChanged += Entry_TextChanged;
            Entry.Completed += Entry_Completed;
        }
        public void CreateList(bool withImage)
        {
            // Starts with HeightRequest 0, so the list takes no space until Entry_TextChanged
            // finds matches.
            List = new CollectionView
            {
                ItemTemplate = new DataTemplate(() =>
            {
                var view = new Grid
                {
                    Padding = new Thickness(10)
                };

                // A zero-width first column hides the bound image when withImage is false, leaving
                // the text column the full width.
                view.ColumnDefinitions.Add(new ColumnDefinition { Width = withImage ? 80 : 0 });
                view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                view.RowDefinitions.Add(new RowDefinition { Height = 1 });

                var image = new Image() { Aspect = Aspect.Fill, HeightRequest = 80 };
                image.SetBinding(Image.SourceProperty, new Binding("Img"));
                view.Add(image);

                var stack = new VerticalStackLayout();
                view.Add(stack, 1, 0);

                var label = new Label() { Margin = 4, FontSize = 14, FontAttributes = FontAttributes.Bold };
                label.SetBinding(Label.TextProperty, new Binding(nameof(Item.Title)));
                stack.Add(label);

                label = new Label() { Margin = 4, FontSize = 14, FontAttributes = FontAttributes.Bold };
                label.SetBinding(Label.TextProperty, new Binding(nameof(Item.Description)));
                stack.Add(label);

                label = new Label() { HeightRequest = 1, BackgroundColor = Colors.LightBlue };
                view.Add(label, 0, 2);

                label = new Label() { HeightRequest = 1, BackgroundColor = Colors.LightBlue };
                view.Add(label, 1, 2);

                return view;
            }),
                HeightRequest = 0,
                SelectionMode = SelectionMode.Single,
            };
            List.SelectionChanged += Cv_SelectionChanged;
        }
        private void Entry_Completed(object? sender, EventArgs e)
        {
            if (List != null)
            {
                // A keyboard completion that did not come from a list pick takes the first
                // filtered suggestion: with titles Paris and Parme matching "par", the text
                // becomes Paris.
                if (!EntryIsListSelection)
                {
                    // LoadList and Entry_TextChanged both assign a List<Item> or null, which is
                    // what this cast expects.
                    List<Item> items = (List<Item>)List.ItemsSource;

                    if (items != null && items.Count > 0)
                    {
                        Entry.Text = items[0].Title;
                    }
                }
                // Runs after the text assignment above, whose TextChanged refilter may have
                // reopened the list, so the list ends collapsed.
                List.HeightRequest = 0;
            }
            TextCompleted(this);
        }
        public void LoadList(DataTable dtList)
        {
            if (dtList == null)
            {
                return;
            }

            // A table with no rows clears the suggestions but leaves Items as it was.
            List.ItemsSource = dtList.Rows.Count > 0 ? SetItems(dtList) : null;

        }
        private void Cv_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // When the selection is cleared, CurrentSelection is empty and indexing it throws; the
            // catch absorbs that and resets the flag.
            try
            {
                // Setting Text fires Entry_TextChanged, which refilters to the rows matching the
                // picked title.
                Entry.Text = ((Item)e.CurrentSelection[0]).Title;
                EntryIsListSelection = true;
                Entry_Completed(Entry, null);
                EntryIsListSelection = false;
            }
            catch
            {
                EntryIsListSelection = false;
            }
        }
        private void Entry_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (Items == null)
            {
                return;
            }

            // Keeps rows whose title or description contains the typed text, ignoring case; "ar"
            // matches a title "Paris" or a description "Garage".
            var items = Items.Where((P) => P.Title.Contains(e.NewTextValue, StringComparison.InvariantCultureIgnoreCase)
                || P.Description.Contains(e.NewTextValue, StringComparison.InvariantCultureIgnoreCase)).ToList();
            List.ItemsSource = items;
            // 300 is the fixed open height; no matches collapse the list to 0.
            List.HeightRequest = items.Count > 0 ? 300 : 0;
        }
        List<Item> SetItems(DataTable dataTable)
        {
            // Rebuilt on every load, so rows from an earlier table are dropped.
            Items = new List<Item>();

            Item t;
            foreach (DataRow dr in dataTable.Rows)
            {

                // Title comes from a Title column, else the first column; Description from a
                // Description column, else the second column unless it holds byte[] data, else
                // empty. Both pass through Isnull with an empty-string fallback before ToString.
                t = new Item()
                {
                    Title = Isnull(dr.Table.Columns.Contains("Title")
                                ? dr["Title"]
                                : dr[0], "").ToString(),
                    Description = Isnull(dr.Table.Columns.Contains("Description")
                                    ? dr["Description"]
                                    : dr.Table.Columns.Count > 1
                                        ? dr.Table.Columns[1].DataType != typeof(byte[])
                                            ? dr[1] : ""
                                        : "", "").ToString()
                };

                // DataTable looks up column names case-insensitively, so this Image check and the
                // IMAGE reads refer to the same column.
                if (dr.Table.Columns.Contains("Image"))
                {

                    if (dr["IMAGE"] != DBNull.Value)
                    {
                        // The factory opens a new stream over the row's bytes each time the image
                        // source is loaded.
                        t.Img = ImageSource.FromStream(() => new MemoryStream((byte[])dr["IMAGE"]));
                    }
                }

                Items.Add(t);
            }

            return Items;
        }
    }

    internal class Item
    {
        public ImageSource Img { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
