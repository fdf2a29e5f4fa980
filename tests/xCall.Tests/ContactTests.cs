/*
 * Checks contact lookup by number: a stored contact is found through any of its numbers in any
 * written form, a second contact with the same name and number is not stored, and a caller known
 * only by the name the server sends gets a contact that stays out of the store.
 */
using Xunit;

namespace xCall.Tests
{
	public class ContactTests
	{
		[Fact]
		public void StoredContactIsFoundByAnyOfItsNumbersInAnyForm()
		{
			Contact c = new Contact() { FirstName = "Hans", SecondName = "Meier", TelBusiness = "044 123 45 67", TelMobile = "079 765 43 21" };
			Contact.AddContact(c, true);

			// The expected results treat +41 and 0041 like a leading 0 and ignore brackets and
			// spaces, so +41 (44) 123 45 67 matches 044 123 45 67 and 0041797654321 matches 079
			// 765 43 21, while a number one digit off gives null.
			Assert.Same(c, Contact.GetContactByNumber("0441234567"));
			Assert.Same(c, Contact.GetContactByNumber("+41 (44) 123 45 67"));
			Assert.Same(c, Contact.GetContactByNumber("0041797654321"));
			Assert.Null(Contact.GetContactByNumber("0797654322"));
		}

		[Fact]
		public void TheSameContactIsStoredOnce()
		{
			Contact first = new Contact() { SecondName = "Doppelt", TelHome = "031 222 33 44" };
			Contact second = new Contact() { SecondName = "Doppelt", TelHome = "031 222 33 44" };
			Contact.AddContact(first, true);
			Contact.AddContact(second, true);

			Assert.True(first.IsStored);
			Assert.False(second.IsStored);
		}

		[Fact]
		public void UnknownCallerGetsAContactWithTheServersNameThatIsNotStored()
		{
			Line line = new Line(0x99);
			line.ReadXML(LineTests.Node("<line id=\"99\" state=\"Offering\"><call slot=\"main\" id=\"3\" state=\"OFFERING\" number=\"0319998877\" name=\"Muster AG\" /></line>"));

			Contact c = line.MainCall.Contact;
			Assert.False(c.IsStored);
			Assert.Equal("Muster AG", c.FullName);
			Assert.Equal("Muster AG", line.MainCall.FriendlyCallerID());
			Assert.Null(Contact.GetContactByNumber("0319998877"));
		}
	}
}
