/*
 * A contact search window: Search builds a TwixRequest XML message from the text boxes,
 * URL-encoding each field as Latin-1, and sends it over MyApp.Link; the answer comes back later
 * through SetData, which keeps only replies whose RequestID matches the current user name. Each
 * child node of a matching reply becomes a Contact that is passed to Contact.AddContact and shown
 * in the list. Once a list item is selected, the same Search button dials the number in
 * txtTelnumber instead, and a double-click dials the contact's home number. The wait cursor set
 * when sending is reset at the start of SetData.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Collections.ObjectModel;
using xCall;
using System.Web;

namespace xCall
{
    /// <summary>
    /// Interaction logic for DialogTwix.xaml
    /// </summary>
    public partial class DialogTwix : WindowTemplate
    {
        private App MyApp
        {
            get
            {
                return (App)Application.Current;
            }
        }

        /// <summary>
        /// Sent with each request and compared on each reply, so answers carrying another user name
        /// are ignored.
        /// </summary>
        string _requestID = System.Environment.UserName;
        ObservableCollection<Contact> _contacts = new ObservableCollection<Contact>();

        public DialogTwix()
        {
            InitializeComponent();
            txtName.Focus();
        }

        public void SetData(XmlNode node)
        {
            // Reset first so that the wait cursor from btnSearch_Click also goes away on the
            // empty-result and mismatch paths.
            Mouse.OverrideCursor = null;

            XmlAttributeCollection coll = node.Attributes;

            XmlAttribute xa = (XmlAttribute)coll.GetNamedItem("Count");

            if (xa != null)
            {
                // Count is read as hexadecimal, e.g. "1A" gives 26; a count of zero shows a
                // message and leaves the list as btnSearch_Click cleared it.
                int count = Convert.ToInt32(xa.Value, 16);
                if( count == 0)
                {
                    MessageBox.Show(Strings.TwixNoResult);
                    return;
                }
            }

            xa = (XmlAttribute)coll.GetNamedItem("RequestID");
            if (xa != null)
            {
                // A reply with no RequestID attribute or with another ID is dropped without any
                // message.
                if (xa.Value == _requestID)
                {
                    for (XmlNode n = node.FirstChild; n != null; n = n.NextSibling)
                    {
                        var c = new Contact(n);
                        c.Origin = Contact.OriginEnum.Twix;
                        Contact.AddContact(c, true);
                        _contacts.Add(c);
                    }

                    // The same collection is assigned each time, so the list keeps showing
                    // _contacts as it is cleared and refilled.
                    list.ItemsSource = _contacts;
                }
            }
        }

        /// <summary>
        /// Set by list_SelectionChanged; nothing in this class sets it back to false, so after any
        /// selection Search dials instead of searching.
        /// </summary>
        bool _hasSelection = false;

        void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            if (_hasSelection)
            {
                MyApp.MakeCall(txtTelnumber.Text);
                return;
            }

            _contacts.Clear();
            Mouse.OverrideCursor = Cursors.Wait;

            // Field values are URL-encoded before they go into the attributes, so quotes,
            // ampersands and angle brackets become %-escapes and cannot break the XML.
            string xml = string.Format(
            "<X-call><TwixRequest Number=\"{0}\" Name=\"{1}\" Firstname=\"{2}\" Street=\"{3}\" StrNbr=\"{4}\" City=\"{5}\" Zip=\"{6}\" RequestID=\"{7}\" /></X-call>",
                UrlEncode(txtTelnumber.Text),
                UrlEncode(txtName.Text),
                UrlEncode(txtFirstname.Text),
                UrlEncode(txtStreet.Text),
                UrlEncode(txtStrNo.Text),
                UrlEncode(txtCity.Text),
                UrlEncode(txtZip.Text),
                 _requestID);

            MyApp.Link.Send(xml);
        }

        private string UrlEncode(string t)
        {
            // Non-ASCII characters are escaped as their single Latin-1 byte, e.g. ä becomes %e4
            // rather than the two-byte UTF-8 form.
            return HttpUtility.UrlEncode(t, System.Text.Encoding.GetEncoding("latin1"));
        }

        /// <summary>
        /// Copies the address fields of the selected contact but, unlike list_SelectionChanged, not
        /// the phone number, and it leaves the button in search mode.
        /// </summary>
        void list_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var c = list.SelectedItem as Contact;
            if (c != null)
            {
                txtName.Text = c.SecondName;
                txtFirstname.Text = c.FirstName;
                txtStreet.Text = c.Street;
                txtStrNo.Text = c.StreetNbr;
                txtCity.Text = c.City;
                txtZip.Text = c.Zip;
            }
        }

        void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var c = list.SelectedItem as Contact;
            if (c != null)
            {
                MyApp.MakeCall(c.TelHome);
            }
        }

        void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var c = list.SelectedItem as Contact;
            if (c != null)
            {
                _hasSelection = true;
                // The caption changes so the user sees that the next click calls instead of
                // searching.
                btnSearch.Content = Strings.Feature2;
                txtName.Text = c.SecondName;
                txtFirstname.Text = c.FirstName;
                txtStreet.Text = c.Street;
                txtStrNo.Text = c.StreetNbr;
                txtCity.Text = c.City;
                txtZip.Text = c.Zip;
                txtTelnumber.Text = c.TelHome;
            }
        }
   
    }
}
