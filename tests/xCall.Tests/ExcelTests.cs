/*
 * Tests the two spreadsheet imports by writing tab-separated temp files and reading them with
 * ExcelModule. The results are checked through the static Contact lookup and the Kostenstelle
 * list.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace xCall.Tests
{
	public class ExcelTests
	{
		[Fact]
		public void PhonebookRowsFromRow3UntilAnEmptyRowAreStored()
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, new[] {
				"Telefonbuch",
				"\tVorname\tNachname\tFirma\tPrivat\tMobil\tGeschäft\tPrivat 2\tGeschäft 2",
				"\tEva\tMuster\tMuster AG\t\t079 111 22 33\t031 444 55 66\t\t",
				"",
				"\tNicht\tGelesen\t\t031 444 55 99" });

			// a configured file that is missing is skipped
			ExcelModule.ReadTelephoneBook(file + ".fehlt");
			// The missing file read just before must not stop this real file from being read.
			ExcelModule.ReadTelephoneBook(file);

			// The search uses digits only, yet it finds the contact stored as "031 444 55 66".
			Contact c = Contact.GetContactByNumber("0314445566");
			Assert.Equal("Eva Muster", c.FullName);
			Assert.Equal("Muster AG", c.Company);
			Assert.Equal(Contact.OriginEnum.Excel, c.Origin);
			Assert.Equal("079 111 22 33", c.TelMobile);
			// The row after the empty line is never read.
			Assert.Null(Contact.GetContactByNumber("0314445599"));
		}

		[Fact]
		public void CostCentresAreReadWithoutHeaderAndNotTwice()
		{
			string file = Path.GetTempFileName();
			File.WriteAllLines(file, new[] { "Nummer\tName", "100\tVerkauf", "200\tEinkauf" });

			ExcelModule.ReadKostenstelle(file);
			// Reading the same file a second time must not add the entries again.
			ExcelModule.ReadKostenstelle(file);

			// A "-" entry comes first and the header row is skipped, so index 2 holds the second
			// data row.
			Assert.Equal(new[] { "-", "Verkauf", "Einkauf" }, Kostenstelle.List.Select(k => k.Name));
			Assert.Equal("200", Kostenstelle.List[2].Number);
		}
	}
}
