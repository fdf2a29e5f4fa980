/*
 * Uses a logged-in Outlook session to add contacts to the default contacts folder and appointments
 * to the default calendar. It then checks that OutlookHelper.Recurse fills the Contact lookup and
 * that Appointments builds an X-call document with one child per appointment. Contacts found
 * through Outlook are marked with the Outlook origin.
 */
using System.Linq;
using System.Xml;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace xCall.Tests
{
	public class OutlookTests
	{
		static Outlook.NameSpace Session()
		{
			// OutlookHelper.Login must succeed before a session is opened.
			Assert.True(OutlookHelper.Login());
			return new Outlook.ApplicationClass().Session;
		}

		static void AddContact(Outlook.MAPIFolder folder, string name, string number)
		{
			Outlook.ContactItem c = (Outlook.ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
			c.LastName = name;
			c.BusinessTelephoneNumber = number;
			c.Save();
		}

		[Fact]
		public void RecurseReadsTheContactsAndHooksNewOnes()
		{
			Outlook.MAPIFolder folder = Session().GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
			AddContact(folder, "Vorher", "044 555 10 10");

			OutlookHelper.Recurse(folder, "");
			// This contact is added only after the walk, with no second call to Recurse.
			AddContact(folder, "Nachher", "044 555 20 20");

			Contact c = Contact.GetContactByNumber("0445551010");
			Assert.Equal("Vorher", c.SecondName);
			Assert.Equal(Contact.OriginEnum.Outlook, c.Origin);
			// The later contact is found too, so the folder walked by Recurse keeps picking up new
			// items.
			Assert.Equal("Nachher", Contact.GetContactByNumber("0445552020").SecondName);
		}

		[Fact]
		public void AppointmentsGiveOneAbsencePerAppointmentAndHidePrivateSubjects()
		{
			Outlook.MAPIFolder calendar = Session().GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
			AddAppointment(calendar, "Sitzung", Outlook.OlBusyStatus.olBusy, Outlook.OlSensitivity.olNormal);
			AddAppointment(calendar, "Arzt", Outlook.OlBusyStatus.olOutOfOffice, Outlook.OlSensitivity.olPrivate);
			AddAppointment(calendar, "Frei", Outlook.OlBusyStatus.olFree, Outlook.OlSensitivity.olNormal);

			XmlDocument doc = OutlookHelper.Appointments();

			Assert.Equal("X-call", doc.DocumentElement.Name);
			// Children come in the order the items were added; the private subject is replaced by
			// "privat" and the free one gives an empty subject.
			Assert.Equal(new[] { "Sitzung", "privat", "" }, doc.DocumentElement.ChildNodes.Cast<XmlElement>().Select(e => e.GetAttribute("subj")));
		}

		static void AddAppointment(Outlook.MAPIFolder calendar, string subject, Outlook.OlBusyStatus busy, Outlook.OlSensitivity sensitivity)
		{
			Outlook.AppointmentItem a = (Outlook.AppointmentItem)calendar.Items.Add(Outlook.OlItemType.olAppointmentItem);
			a.Subject = subject;
			a.BusyStatus = busy;
			a.Sensitivity = sensitivity;
		}
	}
}
