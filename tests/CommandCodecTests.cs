/*
 * Feeds PJL replies, written out as text, to the command codec operators. It checks the values
 * they decode, their defaults and their exceptions, with no device involved. GetValue takes the
 * whole reply and an index. In the tray test, 0 joins every row with semicolons, 2 picks the
 * second row, and 4 is beyond the three rows and throws.
 */
using Jalrovik.LocalDeviceComponents.CommandCodec;
using Jalrovik.LocalDeviceComponents.CommandCodec.Operators;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class CommandCodecTests
	{
		/// <summary>
		/// A PJL reply ends with a form feed. The toner lines mix percentages with words the
		/// operators turn into text.
		/// </summary>
		const string KConfig = "@PJL INFO KCONFIG\r\nENGINE VERSION=2LV/1234-56\r\nBLACK TONER LEVEL=45%\r\nCYAN TONER LEVEL=80%\r\n" +
			"MAGENTA TONER LEVEL=TONERLOW\r\nYELLOW TONER LEVEL=60%\r\nWASTE TONER LEVEL=NOTFULL\r\n\f";
		/// <summary>
		/// Each variable line names its kind, RANGE or ENUMERATED, and the choices of an enumerated
		/// one follow on tab-indented lines.
		/// </summary>
		const string Variables = "@PJL INFO VARIABLES\r\nPOWERSAVETIME=15 [2 RANGE]\r\nPOWERSAVE=OFF [2 ENUMERATED]\r\n\tOFF\r\n\tON\r\nLANG=ENGLISH [3 ENUMERATED]\r\n\f";

		/// <summary>
		/// Builds a KGETOBJ reply that echoes the object ID and then a row ending in the value. For
		/// example, Counter(oid, 12345) must decode to "12345".
		/// </summary>
		static string Counter(string oid, int value) => "@PJL KGETOBJ OBJ=\"#" + oid + "\"\r\n\"#" + oid + "\" 1 2 " + value + "\r\n\f";

		[Fact]
		public void DecodesDeviceValuesFromReplies()
		{
			Assert.Equal("@PJL INFO KCONFIG", new TonerCurrentLevelOp().GetCommand(null));
			// The levels come out in cyan, magenta, yellow, black, waste order, not in reply
			// order, with TONERLOW and NOTFULL given as "Toner low" and "Not full".
			Assert.Equal("80;Toner low;60;45;Not full", new TonerCurrentLevelOp().GetValue(KConfig, 0));
			Assert.Equal("Color", new ColorMonochromeOp().GetValue(KConfig, 0));
			// Only the part between the slash and the dash of "2LV/1234-56" is kept.
			Assert.Equal("1234", new EngineFirmwareOp().GetValue(KConfig, 0));
			// Enumerated words such as OFF and ENGLISH are given with only their first letter
			// capital.
			Assert.Equal("Off", new AutoSleepOp().GetValue(Variables, 0));
			Assert.Equal("15", new OldSleepTimerOp().GetValue(Variables, 0));
			Assert.Equal("English", new PanelLanguageOp().GetValue(Variables, 0));
			Assert.Equal("AB-1234", new AssetNumberOp().GetValue("@PJL INFO KVARIABLES\r\nKASSETNUM=AB-1234\r\n", 0));
			Assert.Equal("12345", new MonochromePageCountOp().GetValue(Counter("1.3.6.1.4.1.1347.42.2.2.1.1.3.1.1", 12345), 0));
			// A table walk answers with one object line per row; the media size names come as hex text.
			const string media = "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.42.2.1.1.1.2\"\r\n\"#1.3.6.1.4.1.1347.42.2.1.1.1.2.1\" 1 2 \"413400\"\r\n" +
				"\"#1.3.6.1.4.1.1347.42.2.1.1.1.2.2\" 2 2 \"4C6574746572\"\r\n\f";
			// The two table rows give one name each, joined with a semicolon in row order.
			Assert.Equal("A4;Letter", new MediaSizeNameOp().GetValue(media, 0));
		}

		[Fact]
		public void FallsBackOrThrowsWhenTheReplyLacksTheValue()
		{
			var asset = new AssetNumberOp();
			// A missing KASSETNUM gives an empty value and sets Error instead of throwing.
			Assert.Equal("", asset.GetValue(Variables, 0));
			Assert.NotNull(asset.Error);
			// A missing POWERSAVETIME gives "0".
			Assert.Equal("0", new OldSleepTimerOp().GetValue(KConfig, 0));
			// A value the dictionary lacks gives the operator's default.
			Assert.Equal("On", new AutoSleepOp().GetValue("POWERSAVE=DEEP [2 ENUMERATED]\r\n", 0));
			// AutoSleepOp names no value for a missing key, so a reply without it throws.
			Assert.Throws<UnexpectedResponseException>(() => new AutoSleepOp().GetValue(KConfig, 0));
			// A reply without ENGINE VERSION throws rather than giving a default.
			Assert.Throws<CommandCodecException>(() => new EngineFirmwareOp().GetValue(Variables, 0));
			// With only a black toner line the reply reads as monochrome, while KConfig with cyan,
			// magenta and yellow gave Color.
			Assert.Equal("Monochrome", new ColorMonochromeOp().GetValue("BLACK TONER LEVEL=45%\r\n", 0));
		}

		[Fact]
		public void SumsTheCountersOfLogicTypeOne()
		{
			// LogicType 1 makes the operator send four object requests. It sums their values: 10 +
			// 20 + 30 + 40 = 100.
			var op = new MonochromePageCountOp { LogicType = 1 };
			string replies = Counter("1.3.6.1.4.1.1347.42.3.1.2.1.1.1.1", 10) + Counter("1.3.6.1.4.1.1347.42.3.1.2.1.1.2.1", 20) +
				Counter("1.3.6.1.4.1.1347.42.3.1.2.1.1.3.1", 30) + Counter("1.3.6.1.4.1.1347.42.3.1.2.1.1.4.1", 40);

			Assert.Equal(4, op.GetCommand(null).Split(new[] { BaseOperator.COMMANDS_SEPARATOR }, System.StringSplitOptions.None).Length);
			Assert.Equal("100", op.GetValue(replies, 0));
			// A row whose value is "?" is not a number and throws instead of counting as zero.
			Assert.Throws<UnexpectedResponseException>(() => new ScannedPageFAXCountOp().GetValue("@PJL KGETOBJ OBJ=\"#1.3\"\r\n\"#1.3\" 1 2 ?\r\n", 0));
		}

		[Fact]
		public void FindsAHardDiskOnlyInTheNameTable()
		{
			var op = new HardDiskOp { LogicType = 1 };
			const string names = "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.20.1.1.2\"\r\n\"#1.3.6.1.4.1.1347.43.20.1.1.2.1\" 1 2 3\r\n\f";
			const string services = "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.20.1.1.3\"\r\n\"#1.3.6.1.4.1.1347.43.20.1.1.3.1\" 1 2 4\r\n\f";
			// A walk that runs past its table answers with the next table's first row.
			const string nextTable = "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.20.1.1.3.1\"\r\n\"#1.3.6.1.4.1.1347.43.20.1.1.4.1\" 1 2 7\r\n\f";

			// Only the name table's value decides the result: 3 there gives "No" even though the
			// following tables answer 4 and 7.
			Assert.Equal("No", op.GetValue(names + services + nextTable, 0));
			// The same reply with 7 in the name table gives "Yes".
			Assert.Equal("Yes", op.GetValue(names.Replace(" 3\r", " 7\r") + services, 0));
		}

		[Fact]
		public void ReadsTrayTables()
		{
			// The header declares three rows. The quoted size "FF 9X9" matches no known name and
			// is read as Unknown.
			const string trays = "@PJL INFO KINTRAYSTATUS\r\nIN TRAY STATUS [3 TABLE]\r\n\tMP OK A4\r\n\tCASSETTE1 OK LETTER\r\n\tCASSETTE2 EMPTY \"FF 9X9\"\r\nEND=1\r\n";

			Assert.Equal("A4;Letter;Unknown", new InputPaperSizeOp().GetValue(trays, 0));
			Assert.Equal("Letter", new InputPaperSizeOp().GetValue(trays, 2));
			Assert.Throws<CommandCodecException>(() => new InputPaperSizeOp().GetValue(trays, 4));
			// A reply with no tray table throws, even for a valid index.
			Assert.Throws<CommandCodecException>(() => new InputPaperSizeOp().GetValue(Variables, 1));
		}
	}
}
