/*
 * Feeds hand-built line elements to LineCollection.ReadXML and checks how the shared Line objects
 * and their call slots follow successive updates. ReadXML returns the line when something changed
 * and null when nothing did. Each test uses its own id so that the two tests keep separate entries
 * in the static collection.
 */
using System.Xml;
using Xunit;

namespace xCall.Tests
{
	public class LineTests
	{
		/// <summary>
		/// Returns the root element, because ReadXML takes a single line node.
		/// </summary>
		internal static XmlNode Node(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		static XmlNode Update(string id, string lineState, string call)
		{
			return Node("<line id=\"" + id + "\" main=\"false\" name=\"Anna Muster\" address=\"201\" user=\"anna\" state=\"" + lineState + "\">" + call + "</line>");
		}

		static string MainCall(string state)
		{
			return "<call slot=\"main\" id=\"7\" state=\"" + state + "\" inbound=\"false\" number=\"0791234567\" start=\"13.12.2026 14:03:05\" />";
		}

		[Fact]
		public void NewLineIsAddedOnceAndAnUnchangedUpdateGivesNull()
		{
			Line line = LineCollection.ReadXML(Update("1b", "Idle", ""));
			Assert.Equal(Line.TermStateEnum.Idle, line.State);
			Assert.Equal("Anna Muster", line.DisplayName);

			// Identical attributes give null, and the collection still holds exactly one line with
			// this id.
			Assert.Null(LineCollection.ReadXML(Update("1b", "Idle", "")));
			Assert.Single(LineCollection.Instance, l => l.Id == 0x1b);

			// after the link went down the same state is read again
			line.State = Line.TermStateEnum.Uninitialised;
			// Setting State back to Uninitialised makes the same XML count as a change, and the
			// same object is returned.
			Assert.Same(line, LineCollection.ReadXML(Update("1b", "Idle", "")));
			Assert.Equal(Line.TermStateEnum.Idle, line.State);
		}

		[Fact]
		public void CallStateOldStateAndWasConnectedFollowTheCall()
		{
			LineCollection.ReadXML(Update("2c", "Idle", ""));

			// Only the main slot changes: its OldState is the previous IDLE, and the enquiry slot
			// stays IDLE.
			Line line = LineCollection.ReadXML(Update("2c", "Ringback", MainCall("RINGBACK")));
			Assert.Equal(Line.TermStateEnum.Ringback, line.State);
			Assert.Equal(new[] { line.MainCall }, line.CallsChanged);
			Assert.Equal(CallStateEnum.IDLE, line.MainCall.OldState);
			Assert.False(line.MainCall.WasConnected);
			Assert.Equal(CallStateEnum.IDLE, line.EnqCall.State);

			line = LineCollection.ReadXML(Update("2c", "Connected", MainCall("CONNECTED")));
			Assert.Equal(CallStateEnum.RINGBACK, line.MainCall.OldState);
			Assert.True(line.MainCall.WasConnected);
			Assert.Equal("0791234567", line.ConnectedNumber);

			// a slot that is not listed is idle; the data stays for the journal
			line = LineCollection.ReadXML(Update("2c", "Idle", ""));
			// The main slot is missing from the XML, so it becomes IDLE but keeps its number and
			// WasConnected.
			Assert.Contains(line.MainCall, line.CallsChanged);
			Assert.Equal(CallStateEnum.IDLE, line.MainCall.State);
			Assert.Equal(CallStateEnum.CONNECTED, line.MainCall.OldState);
			Assert.True(line.MainCall.WasConnected);
			Assert.Equal("0791234567", line.MainCall.MainNumber);

			// the next call in the slot starts afresh; this one withholds its number
			line = LineCollection.ReadXML(Update("2c", "Offering", "<call slot=\"main\" id=\"8\" state=\"OFFERING\" inbound=\"true\" number=\"\" />"));
			// The new call id 8 starts afresh and resets WasConnected.
			Assert.False(line.MainCall.WasConnected);
			Assert.True(line.MainCall.IsInbound);
			// An empty number is shown as "<UNBEKANNT>".
			Assert.Equal("<UNBEKANNT>", line.MainCall.FriendlyCallerID());
		}
	}
}
