/*
 * Loads Outlook contacts by walking a folder tree and keeps the bar in step with later changes by
 * hooking Outlook item events. It also builds an XML list of the default calendar's appointments.
 * Recurse visits each folder depth-first, passes every contact to AddContact, and stores each
 * hooked Items object in _itemsList. The calendar handlers are attached once, guarded by
 * _handlersRegistered. Release undoes all of this under _lock and resets the flag, so a later
 * Recurse hooks the calendar again.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace xCall
{
    partial class OutlookHelper
    {
        /// <summary>
        /// Reads the contacts of a folder and its subfolders and hooks each contact folder's
        /// ItemAdd, and once the default calendar's events. Hooked Items stay in _itemsList, else
        /// their wrappers and events would be collected.
        /// </summary>
        internal static void Recurse(Outlook.MAPIFolder folder, string indent)
        {
            Log.W("{0}{1}", indent, folder.Name);
            if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
            {
                // Kept in one variable so that the Items enumerated, hooked and stored in
                // _itemsList are the same object.
                Outlook.Items items = folder.Items;
                foreach (object o in items)
                {
                    Outlook.ContactItem ci = o as Outlook.ContactItem;
                    // A contact folder can hold items of other classes; anything that is not a
                    // ContactItem is skipped.
                    if (ci == null)
                        continue;
                    try
                    {
                        AddContact(ci, folder);
                    }
                    catch (Exception e)
                    {
                        // A contact that fails to load is only logged, so one bad entry does not
                        // stop the rest of the folder or its subfolders.
                        Log.W(e);
                    }
                }
                items.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(Items_ItemAdd);
                _itemsList.Add(items);
            }
            // The calendar is hooked on the first folder visited, whatever its item type, and not
            // again until Release clears the flag.
            if (!_handlersRegistered)
            {
                _handlersRegistered = true;
                Outlook.Items appointments = _application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar).Items;
                appointments.ItemAdd += new Outlook.ItemsEvents_ItemAddEventHandler(AppointmentAdded);
                appointments.ItemChange += new Outlook.ItemsEvents_ItemChangeEventHandler(AppointmentChanged);
                appointments.ItemRemove += new Outlook.ItemsEvents_ItemRemoveEventHandler(AppointmentRemoved);
                _itemsList.Add(appointments);
            }
            // Each level down indents the logged folder name by two more spaces.
            foreach (Outlook.MAPIFolder subfolder in folder.Folders)
            {
                Recurse(subfolder, indent + "  ");
            }
        }

        /// <summary>
        /// &lt;X-call&gt; with one absence element per appointment of the default calendar.
        /// </summary>
        public static XmlDocument Appointments()
        {
            XmlDocument xml = new XmlDocument();
            XmlElement root = xml.CreateElement("X-call");
            xml.AppendChild(root);
            // When login fails the caller still gets a document, holding only the empty root.
            if (!Login())
                return xml;
            Outlook.MAPIFolder calendar = _application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
            // Anything in the calendar that is not an AppointmentItem, such as a meeting request,
            // adds no element.
            foreach (object o in calendar.Items)
            {
                Outlook.AppointmentItem i = o as Outlook.AppointmentItem;
                if (i != null)
                {
                    XmlElement absence = xml.CreateElement("absence");
                    AddAbsence(i, absence);
                    root.AppendChild(absence);
                }
            }
            return xml;
        }

        /// <summary>
        /// Detaches every handler and releases every hooked Items object and the application. All
        /// four removals are tried on each Items, contact or calendar alike. A newly built delegate
        /// still removes the one added earlier, because delegates to the same static method compare
        /// equal.
        /// </summary>
        public static void Release()
        {
            lock (_lock)
            {
                foreach (Outlook.Items items in _itemsList)
                {
                    items.ItemAdd -= new Outlook.ItemsEvents_ItemAddEventHandler(Items_ItemAdd);
                    items.ItemAdd -= new Outlook.ItemsEvents_ItemAddEventHandler(AppointmentAdded);
                    items.ItemChange -= new Outlook.ItemsEvents_ItemChangeEventHandler(AppointmentChanged);
                    items.ItemRemove -= new Outlook.ItemsEvents_ItemRemoveEventHandler(AppointmentRemoved);
                    // ReleaseComObject works only on COM wrappers, so plain .NET objects are
                    // skipped.
                    if (Marshal.IsComObject(items))
                        Marshal.ReleaseComObject(items);
                }
                _itemsList.Clear();
                // Cleared so that the next Recurse attaches the calendar handlers again.
                _handlersRegistered = false;
                if (_application != null && Marshal.IsComObject(_application))
                    Marshal.ReleaseComObject(_application);
                _application = null;
            }
        }
    }
}
