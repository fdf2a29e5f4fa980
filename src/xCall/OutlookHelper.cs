/*
 * Works with Outlook through its COM interop. It loads contacts, opens or creates contact items,
 * shows shared calendars and sends calendar absences over the App's IPLink as X-call XML. Login
 * creates the one shared application object under a lock, and the public methods that touch
 * Outlook call it first. Load and LoadAsync walk contact folders into Contact, and each path out
 * of them calls DecreaseModuleCount on the App once. ReadCsv fills Contact from outlook.csv
 * without using Outlook.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Outlook = Microsoft.Office.Interop.Outlook;

using System.Runtime.InteropServices;
using System.Windows;
using System.Xml;

using System.Web;
using xCall;

namespace xCall
{
    partial class OutlookHelper

    {
        /// <summary>
        /// Shared by all methods. Login creates it once, and nothing in this class resets it.
        /// </summary>
        static Outlook._Application _application;
        /// <summary>
        /// Read from the current App on each use, so it always reflects the App's current link,
        /// which may be null.
        /// </summary>
        static IPLink Link { get { return (App.Current as App).Link; } }

        static List<Outlook.Items> _itemsList = new List<Outlook.Items>();
        static bool _handlersRegistered = false;

        /// <summary>
        /// Serializes Login, so the UI thread and the thread started by LoadAsync cannot both
        /// create an application object.
        /// </summary>
        static Object _lock = new Object();

        public static bool Login()
        {
            lock (_lock)
            {
                // Once _application exists, Login returns true without further work. If creation
                // fails, the field stays null and the next call tries again.
                if (_application == null)
                {
                    // Start Application
                    try
                    {
                        _application = new Outlook.ApplicationClass();
                        Outlook.NameSpace mapiNamespace = _application.GetNamespace("MAPI");
                        Log.W("Outlook Version {0}", _application.Version);
                    }
                    catch (Exception e)
                    {
                        Log.W("Exception while creating Outlook: {0}", e);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// The Login attempts run on the caller's thread, which can block it for about five seconds
        /// before the second try. Only the folder walk moves to a new thread, where Load's own
        /// Login returns at once because _application is already set.
        /// </summary>
        public static void LoadAsync()     // Load & register Outlook Items Handler
        {
            Log.W("Loading Outlook Contacts asynchronously");

            // if outlook is perhaps starting, wait 5 seconds:
            if (!Login())
            {
                System.Threading.Thread.Sleep(5000);
                if (!Login())
                {
                    (App.Current as App).DecreaseModuleCount();
                    return;
                }
            }

            Thread thr = new Thread(Load);
            thr.Start();
        }

        /// <summary>
        /// OutlookStandardFolderOnly chooses between the default contacts folder and every
        /// top-level folder of the session. Each chosen folder is passed to Recurse with an empty
        /// string. Any exception is logged and the module count is still decreased.
        /// </summary>
        public static void Load()     // Load & register Outlook Items Handler
        {
            if (!Login())
            {
                (App.Current as App).DecreaseModuleCount();
                return;
            }
            int startticks = Environment.TickCount;
            try
            {
                if (SettingsDlg.S.OutlookStandardFolderOnly)
                {
                    Outlook.MAPIFolder FContacts;
                    FContacts = _application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
                    Recurse(FContacts, "");
                }
                else
                {

                    Outlook.Folders folders;
                    folders = _application.Session.Folders;
                    foreach (Outlook.MAPIFolder subfolder in folders)
                    {
                        Recurse(subfolder, "");
                    }
                }

                Log.W("Reading {0} Outlook contacts in {1} miliseconds", Contact.Count, Environment.TickCount - startticks);
            }
            catch (Exception e)
            {
                Log.W("Exception while reading Outlook: {0}", e.Message);
            }
            (App.Current as App).DecreaseModuleCount();
        }

        /// <summary>
        /// Reads outlook.csv from the current directory with the system default encoding, treating
        /// the first row as headers. The eight German column headers are looked up by name, and the
        /// German message boxes are shown as they stand.
        /// </summary>
        public static void ReadCsv()
        {
            if (!System.IO.File.Exists("outlook.csv"))
            {
                MessageBox.Show("Die Datei outlook.csv konnte nicht gefunden werden.");
            }
            else
            {
                using (LumenWorks.Framework.IO.Csv.CsvReader csv = new LumenWorks.Framework.IO.Csv.CsvReader(new System.IO.StreamReader("outlook.csv", Encoding.Default), true))
                {
                    int fieldCount = csv.FieldCount;

                    int FirstNameIndex = csv.GetFieldIndex("Vorname");
                    int SecondNameIndex = csv.GetFieldIndex("Nachname");
                    int CompanyIndex = csv.GetFieldIndex("Firma");
                    int TelHomeIndex = csv.GetFieldIndex("Telefon privat");
                    int TelBusinessIndex = csv.GetFieldIndex("Telefon geschäftlich");
                    int TelMobileIndex = csv.GetFieldIndex("Mobiltelefon");
                    int TelBusiness2Index = csv.GetFieldIndex("Telefon geschäftlich 2");
                    int TelHome2Index = csv.GetFieldIndex("Telefon privat 2");

                    // All eight columns must be present. If any one is missing, no row is read.
                    if (FirstNameIndex == -1 || SecondNameIndex == -1 || CompanyIndex == -1 || TelHomeIndex == -1 || TelBusinessIndex == -1 || TelMobileIndex == -1 || TelBusiness2Index == -1 || TelHome2Index == -1)
                    {
                        MessageBox.Show("Fehler im Outlook CSV");
                        return;
                    }

                    while (csv.ReadNextRecord())
                    {
                        Contact con = new Contact();
                        con.FirstName = csv[FirstNameIndex];
                        con.SecondName = csv[SecondNameIndex];
                        con.Company = csv[CompanyIndex];
                        con.TelHome = csv[TelHomeIndex];
                        con.TelHome2 = csv[TelHome2Index];
                        con.TelBusiness = csv[TelBusinessIndex];
                        con.TelBusiness2 = csv[TelBusiness2Index];
                        con.TelMobile = csv[TelMobileIndex];
                        con.Origin = Contact.OriginEnum.OutlookCSV;
                           // Contacts from the CSV get Origin OutlookCSV, and no EntryID or
                           // StoreID is set for them.
                           Contact.AddContact(con, true);
                    }
                    Log.W("Reading {0} OutlookCSV contacts", Contact.Count);
                }
            }
        }

        /// <summary>
        /// Only ContactItem entries are turned into contacts. The item's Parent is used as the
        /// folder whose StoreID is stored, and any exception is logged.
        /// </summary>
        static void Items_ItemAdd(object Item)
        {
            try
            {
                Outlook.ContactItem i = Item as Outlook.ContactItem;
                Log.W("Item added: {0}", Item.ToString());
                if (i != null)
                    AddContact(i, (Outlook.MAPIFolder)i.Parent);
            }
            catch (Exception e)
            {
                Log.W(e);
            }
        }

        /// <summary>
        /// Sends a document of the form &lt;X-call&gt;&lt;absence .../&gt;&lt;/X-call&gt;. When
        /// AddAbsence skips the appointment, the absence element has no attributes but is still
        /// sent.
        /// </summary>
        static void AppointmentAdded(object Item)
        {
            try
            {
                Outlook.AppointmentItem i = Item as Outlook.AppointmentItem;
                if (i != null)
                {
                    XmlDocument xml = new XmlDocument();
                    XmlElement root = xml.CreateElement("X-call");
                    xml.AppendChild(root);
                    XmlElement absence = xml.CreateElement("absence");
                    AddAbsence(i, absence);

                    root.AppendChild(absence);
                    if (Link != null) Link.Send(xml.InnerXml);
                }
            }
            catch (Exception e)
            {
                Log.W(e);
            }
        }

        /// <summary>
        /// Instead of sending a single absence, this sends the whole document built by
        /// Appointments; AppointmentChanged does the same.
        /// </summary>
        static void AppointmentRemoved()
        {
            Log.W("Item removed");
            XmlDocument xml = Appointments();
            Link.Send(xml.InnerXml);
        }

        static void AppointmentChanged(object Item)
        {
            Log.W("Item Changed");
            XmlDocument xml = Appointments();
            Link.Send(xml.InnerXml);
        }

        /// <summary>
        /// A contact is skipped when first name, last name and company are all empty, or when all
        /// five phone fields are empty. The checks compare with String.Empty, so only empty strings
        /// count as missing. The COM item is released on every path, so the caller must not use ci
        /// afterwards.
        /// </summary>
        static void AddContact(Outlook.ContactItem ci, Outlook.MAPIFolder fld)
        {
            Contact con = new Contact();
            con.FirstName = ci.FirstName;
            con.SecondName = ci.LastName;
            con.Company = ci.CompanyName;
            con.TelHome = ci.HomeTelephoneNumber;
            con.TelHome2 = ci.Home2TelephoneNumber;
            con.TelBusiness = ci.BusinessTelephoneNumber;
            con.TelBusiness2 = ci.Business2TelephoneNumber;
            con.TelMobile = ci.MobileTelephoneNumber;
            con.EntryID = ci.EntryID;
            con.StoreID = fld.StoreID;
            con.Origin = Contact.OriginEnum.Outlook;

            if (con.FirstName == String.Empty && con.SecondName == String.Empty && con.Company == String.Empty)
            {
                Marshal.ReleaseComObject(ci);
                return;     // no name, no company -> don't store
            }

            if (con.TelHome == String.Empty && con.TelHome2 == String.Empty && con.TelBusiness == String.Empty && con.TelBusiness2 == String.Empty && con.TelMobile == String.Empty)
            {
                Marshal.ReleaseComObject(ci);
                return;     // no phone numbers -> don't store
            }

            Contact.AddContact(con, true);      

            Marshal.ReleaseComObject(ci);
        }

        /// <summary>
        /// Looks the item up by its EntryID and StoreID and opens it. If the lookup yields no
        /// contact item, the resulting exception is logged.
        /// </summary>
        public static void ShowOutlookContact(Contact con)
        {
            if (!Login())
                return;
            if (con == null)
                return;
            if (con.Origin != Contact.OriginEnum.Outlook && con.Origin != Contact.OriginEnum.OutlookCSV)
                return;
            Log.W("Showing Outlook Contact");
            try
            {
                Outlook.ContactItem c = _application.Session.GetItemFromID(con.EntryID, con.StoreID) as Outlook.ContactItem;
                c.Display("False");
            }
            catch (Exception e)
            {
                Log.W(e);
            }
        }

        /// <summary>
        /// Creates an item in the default contacts folder and displays it. Only the fields shown
        /// are copied, and TelHome goes into the business phone field. Street and number are joined
        /// with a space, so "Main" and "5" give "Main 5".
        /// </summary>
        public static void CreateOutlookContact(Contact con)
        {
            if (!Login())
                return;
            Log.W("Creating new Outlook Contact");
            try
            {
                Outlook.MAPIFolder FContacts = _application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
                Outlook.ContactItem c = FContacts.Items.Add(Outlook.OlItemType.olContactItem) as Outlook.ContactItem;
                c.FirstName = con.FirstName;
                c.LastName = con.SecondName;
                c.BusinessAddressCity = con.City;
                c.BusinessAddressStreet = con.Street + " " + con.StreetNbr;
                c.BusinessAddressPostalCode = con.Zip;
                c.BusinessTelephoneNumber = con.TelHome;
                c.MobileTelephoneNumber = con.TelMobile;
                c.Display("False");
            }
            catch (Exception e)
            {
                Log.W(e);
            }
        }

        /// <summary>
        /// Only Busy or OutOfOffice appointments get attributes. Any sensitivity other than normal
        /// replaces the subject with "privat". The subject is URL-path-encoded, so spaces become
        /// %20. Start and end are written as two-digit day, month and year followed by a 24-hour
        /// time.
        /// </summary>
        static void AddAbsence(Outlook.AppointmentItem i, XmlElement absence)
        {
            if (i.BusyStatus == Outlook.OlBusyStatus.olBusy || i.BusyStatus == Outlook.OlBusyStatus.olOutOfOffice)
            {
                string subj = "privat";
                if (i.Sensitivity == Outlook.OlSensitivity.olNormal)
                    subj = i.Subject;

                absence.SetAttribute("subj", HttpUtility.UrlPathEncode(subj));
                string from = i.Start.ToString("dd.MM.yy HH:mm");
                string until = i.End.ToString("dd.MM.yy HH:mm");
                absence.SetAttribute("start", from);
                absence.SetAttribute("end", until);
                absence.SetAttribute("id", i.EntryID);
            }
        }

        /// <summary>
        /// Resolves the user string to a recipient and shows that recipient's shared calendar. An
        /// unresolved recipient or a null folder shows Strings.NotResolved formatted with the user,
        /// while exceptions are only logged.
        /// </summary>
        public static void ShowCalendar(string user)
        {
            if (!Login())
                return;

            try
            {
                Outlook.Recipient recipient = _application.Session.CreateRecipient(user);
                recipient.Resolve();

                if (recipient.Resolved)
                {
                    Outlook.MAPIFolder f;
                    f = _application.Session.GetSharedDefaultFolder(recipient, Outlook.OlDefaultFolders.olFolderCalendar);
                    if (f != null)
                    {
                        f.Display();
                        return;
                    }
                }

                MessageBox.Show(string.Format(Strings.NotResolved, user));
            }
            catch (Exception e)
            {
                Log.W(e);
            }
        }
    }
}
