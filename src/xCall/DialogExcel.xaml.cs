using System.Windows;

namespace xCall
{
	/// <summary>
	/// Edits a contact and stores it in the Excel phonebook.
	/// </summary>
	public partial class DialogExcel : WindowTemplate
	{
		Contact _contact;

		public DialogExcel(Contact contact)
		{
			InitializeComponent();
			_contact				= contact;
			txtFirstName.Text		= contact.FirstName;
			txtSecondName.Text		= contact.SecondName;
			txtCompany.Text			= contact.Company;
			txtTelHome.Text			= contact.TelHome;
			txtTelHome2.Text		= contact.TelHome2;
			txtTelBusiness.Text		= contact.TelBusiness;
			txtTelBusiness2.Text	= contact.TelBusiness2;
			txtTelMobile.Text		= contact.TelMobile;
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			_contact.FirstName		= txtFirstName.Text;
			_contact.SecondName		= txtSecondName.Text;
			_contact.Company		= txtCompany.Text;
			_contact.TelHome		= txtTelHome.Text;
			_contact.TelHome2		= txtTelHome2.Text;
			_contact.TelBusiness	= txtTelBusiness.Text;
			_contact.TelBusiness2	= txtTelBusiness2.Text;
			_contact.TelMobile		= txtTelMobile.Text;
			ExcelModule.StoreContact(_contact);
			Close();
		}
	}
}
