/*
 * A dialog that grows a two-column grid of text box pairs, one pair per click, each bound to the
 * Key and Value of NamedProperties at the next index of the inherited DataContext. The length of
 * list, a semicolon split of Collection, picks both that binding index and the grid row, and each
 * click lengthens list by one so the next pair lands below. OK and Cancel only set DialogResult,
 * which ends a ShowDialog call with that result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace xCall
{
    /// <summary>
    /// Interaction logic for DialogCollection.xaml
    /// </summary>
    public partial class DialogCollection : Window
    {
        /// <summary>
        /// Entries of Collection split on ';'; only its Length is read, as the index and row offset
        /// for the next pair.
        /// </summary>
        string[] list;
        
        string _Collection;
        public string Collection 
        {
            get => _Collection;
            set
            {
                _Collection = value;
                // Callers set Collection after the constructor, so the list is split again here.
                list = (_Collection ?? string.Empty).Split(';');
            }
        }
        
        public DialogCollection()
        {
            InitializeComponent();

            // Collection is still null at this point, so list becomes one empty entry: Length 1,
            // and a first click binds index 1 on row 2.
            list = (Collection ?? string.Empty).Split(';');

        }

        private void btnAddNamedProperty_Click(object sender, RoutedEventArgs e)
        {
            // The new pair sits on row cnt + 1 and the add button moves to cnt + 2 so it stays
            // below the newest pair; e.g. Collection "a;b" gives cnt 2, the pair on row 3 and the
            // button on row 4.
            int cnt = list.Length;

            RowDefinition rd = new RowDefinition();
            rd.Height = new GridLength(1, GridUnitType.Auto);
            PropGrid.RowDefinitions.Add(rd);

            TextBox tb = new TextBox();
            tb.Name = "PropName" + cnt;
            tb.Text = "Bezeichnung";
            // The binding has no Source, so the path resolves against the DataContext this window
            // inherits or is given.
            String bindingPath = String.Format("NamedProperties[{0}].Key", cnt);
            System.Windows.Data.Binding b1 = new System.Windows.Data.Binding(bindingPath);
            tb.SetBinding(TextBox.TextProperty, b1);

            PropGrid.Children.Add(tb);
            Grid.SetColumn(tb, 0);
            Grid.SetRow(tb, cnt + 1);

            TextBox tb2 = new TextBox();
            tb2.Name = "PropVal" + cnt;
            tb2.Text = "Wert";
            bindingPath = String.Format("NamedProperties[{0}].Value", cnt);
            System.Windows.Data.Binding bi2 = new System.Windows.Data.Binding(bindingPath);
            tb2.SetBinding(TextBox.TextProperty, bi2);

            PropGrid.Children.Add(tb2);
            Grid.SetColumn(tb2, 1);
            Grid.SetRow(tb2, cnt + 1);

            Grid.SetRow(btnAddNamedProperty, cnt + 2);
            // The list grows by the new entry, so the next pair goes to the next row and index.
            Array.Resize(ref list, cnt + 1);
        }

        private void AddRow()
        {
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
