/*
 * Tests check that BXUpdaterVersion parses dotted strings, prints them back and orders them part
 * by part, and that BXUpdaterHelper's XML encoding round-trips config text.
 */
using System;
using SiteUpdater;
using Xunit;

namespace Nordenex.Tests.SiteUpdater
{
	public class BXUpdaterVersionTests
	{
		[Fact]
		public void ParsesOnlyTheGivenPartsAndPrintsThemBack()
		{
			var version = new BXUpdaterVersion("2.5.10");
			Assert.Equal(2, version.Major);
			Assert.Equal(10, version.Build);
			// A part absent from the string reads as -1.
			Assert.Equal(-1, version.Revision);
			Assert.Equal("2.5.10", version.ToString());
			// One part is too few and five too many.
			Assert.Throws<ArgumentOutOfRangeException>(() => new BXUpdaterVersion("2"));
			Assert.Throws<ArgumentOutOfRangeException>(() => new BXUpdaterVersion("1.2.3.4.5"));
			Assert.Throws<FormatException>(() => new BXUpdaterVersion("1.x"));
		}

		[Fact]
		public void OrdersPartByPartWithAMissingPartBeforeZero()
		{
			Assert.True(new BXUpdaterVersion("1.10") > new BXUpdaterVersion("1.9.9"));
			// "2.5" sorts below "2.5.0", so a missing part ranks before zero.
			Assert.True(new BXUpdaterVersion("2.5") < new BXUpdaterVersion("2.5.0"));
			Assert.True(new BXUpdaterVersion("2.5.0.1") > new BXUpdaterVersion("2.5.0"));
			Assert.Equal(new BXUpdaterVersion("3.0.1"), new BXUpdaterVersion(3, 0, 1));
			// Comparing against null gives false here.
			Assert.False(new BXUpdaterVersion("1.0") < null);
		}

		[Fact]
		public void XmlEncodingOfConfigValuesRoundTrips()
		{
			const string text = "Data Source=a&b;Password=\"<x>\"";
			string encoded = BXUpdaterHelper.XmlEncode(text);
			// The encoded text must carry no raw markup.
			Assert.DoesNotContain("<", encoded);
			Assert.Equal(text, BXUpdaterHelper.XmlDecoder(encoded));
		}
	}
}
