/*
 * Pairs a Contact with a designation string, set by the constructor and publicly reassignable.
 */
using Microsoft.Office.Interop.Outlook;

namespace xCall;

public class DropdownContact
{
	public DropdownContact(Contact c, string d)
	{
		Contact = c;
		Designation = d;
	}

	public Contact Contact { get; set; }

	public string Designation { get; set; }
}
