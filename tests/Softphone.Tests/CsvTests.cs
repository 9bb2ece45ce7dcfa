/*
 * Checks that contacts survive a CSV round trip through ContactCsv and that CallCsv writes the
 * expected semicolon-separated lines. Each test writes to its own temporary file.
 */
namespace Softphone.Tests;

public class CsvTests
{
	[Fact]
	public void ContactsSurviveExportAndImport()
	{
		var path = Setup.TempFile("kisiler.csv");
		// The name holds a semicolon, a quote and a comma, so the export has to quote it and the
		// import has to undo that.
		ContactCsv.Export(path, [new Contact { Name = "Doe; \"Jo\", Ltd", Number = "0532 111 22 33" }, new Contact { Name = "Ali", Number = "+90 212 555 00 00" }]);
		// The existing 902125550000 is the same number as the exported +90 212 555 00 00.
		var contacts = new List<Contact> { new() { Name = "Old", Number = "902125550000" } };

		var (imported, skipped) = ContactCsv.Import(path, contacts);

		// The header row, the number already in the book and the empty last line are skipped.
		Assert.Equal((1, 3), (imported, skipped));
		// The imported contact is appended after the existing one, and its number keeps its
		// spacing.
		Assert.Equal("Doe; \"Jo\", Ltd", contacts[1].Name);
		Assert.Equal("0532 111 22 33", contacts[1].Number);
	}

	[Fact]
	public void CallsExportWithNamesAndStatus()
	{
		var path = Setup.TempFile("aramalar.csv");
		CallCsv.Export(path, [
			new CallRecord { Number = "05321112233", Started = new DateTime(2026, 12, 24, 9, 5, 0), Direction = "Gelen", Info = "Cevapsız", Line = "101" },
			new CallRecord { Number = "+902125550000", Started = new DateTime(2026, 12, 24, 10, 0, 0), Direction = "Giden", Seconds = 75 },
		], number => number == "05321112233" ? "Ayşe; Muhasebe" : "");

		var lines = File.ReadAllLines(path);

		Assert.Equal(3, lines.Length);
		// The number is written as ="…" and the name is quoted because it contains the separator.
		// A call with no Seconds shows 0, followed by its Info.
		Assert.Equal("24.12.2026;09:05:00;Gelen;=\"05321112233\";\"Ayşe; Muhasebe\";101;0;Cevapsız", lines[1]);
		Assert.EndsWith(";75;Görüşüldü", lines[2]);
	}
}
