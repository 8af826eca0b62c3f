/*
 * Checks how PList turns an ioreg plist into a tree. Dicts become PList objects keyed by their key
 * elements and arrays become lists. Each node keeps its parent, so a search can walk down for a
 * matching entry and back up for a matching ancestor. Malformed dicts must throw a
 * FormatException.
 */
using System.Xml.Linq;
using Xunit;

namespace C4Updater.Tests
{
    /// <summary>Reading ioreg's plist output, which device detection rests on.</summary>
    public class PListTests
    {
        static PList Parse(string dict) => new PList(XDocument.Parse("<plist version=\"1.0\"><dict>" + dict + "</dict></plist>"));

        [Fact]
        public void NestedDictsAndArraysKeepTheirParents()
        {
            var root = Parse(
                "<key>IORegistryEntryName</key><string>Root</string>" +
                "<key>IORegistryEntryChildren</key><array>" +
                "  <dict><key>IORegistryEntryName</key><string>Root</string>" +
                "    <key>IORegistryEntryChildren</key><array><dict><key>IOClass</key><string>IOSerialBSDClient</string></dict></array>" +
                "    <key>settings</key><dict><key>speed</key><integer>9600</integer></dict></dict>" +
                "  <string>text</string>" +
                "</array>" +
                "<key>empty</key><array/>" +
                "<key>flag</key><true/>");

            // A non-empty array reads as List<object> and an empty one as object[]. An integer
            // reads as its text, and <true/> reads as an empty string.
            var children = (List<object>)root["IORegistryEntryChildren"];
            var device = (PList)children[0];
            Assert.Equal("text", children[1]);
            Assert.Equal("9600", ((PList)device["settings"])["speed"]);
            Assert.Empty((object[])root["empty"]);
            Assert.Equal("", root["flag"]);

            var found = new List<PList>();
            root.searchIORegistry(ref found, "IOClass", "IOSerialBSDClient");
            var serial = Assert.Single(found);
            // From the serial entry, the nearest ancestor named Root is the inner dict, and the
            // array in between is passed over. From that dict the search goes on to the outer
            // root. With no match, it returns null.
            Assert.Same(device, serial.findParentByContent("IORegistryEntryName", "Root"));
            Assert.Same(root, device.findParentByContent("IORegistryEntryName", "Root"));
            Assert.Null(serial.findParentByContent("IORegistryEntryName", "TorviRio C4 Device"));
        }

        [Theory]
        [InlineData("<key>IOClass</key>")]
        [InlineData("<key>IOClass</key><string>IOSerialBSDClient</string><string>stray</string>")]
        public void AKeyWithoutValueOrAStrayElementIsRefused(string dict)
        {
            Assert.Throws<FormatException>(() => Parse(dict));
        }
    }
}
