/*
 * Checks the XML configuration tree reader. The tests confirm three things: ReadTree builds nested
 * nodes under a root that holds the document element as its first child, SelectByName matches only
 * direct children by exact qualified name, and typed attribute reads fall back to the caller's
 * default when a value is missing or does not parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using App.Licensing;
using Xunit;

namespace Midarix.Authenticode.Tests
{
    public class ConfigNodeTests
    {
        private static ConfigNode Read(string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                return ConfigNode.ReadTree(reader);
        }

        [Fact]
        public void ReadTreeNestsElementsAndLeavesEmptyOnesClosed()
        {
            ConfigNode a = Read("<a><b/><c><d/></c><e/></a>").FirstChild;

            Assert.Equal(new[] { "b", "c", "e" }, a.Children.Cast<ConfigNode>().Select(n => n.ToString()));
            Assert.Equal("d", ((ConfigNode)a.Children[1]).FirstChild.ToString());
        }

        [Fact]
        public void SelectByNameMatchesDirectChildrenByExactQualifiedName()
        {
            // Only the unprefixed direct child matches "b". The prefixed p:b, the upper-case B and
            // the b nested in c do not, so each query finds exactly one node.
            ConfigNode a = Read("<a xmlns:p=\"urn:p\"><p:b/><b/><B/><c><b/></c></a>").FirstChild;

            Assert.Single(a.SelectByName("b"));
            Assert.Single(a.SelectByName("p:b"));
        }

        [Fact]
        public void TypedAttributesParseInvariantlyOrFallBackToTheDefault()
        {
            ConfigNode n = Read("<n i=\"42\" bad=\"x\" f=\"1.5\" t=\"true\" ticks=\"0\" s=\"v\"/>").FirstChild;

            Assert.Equal(42, n.GetAttribute("i", 0));
            Assert.Equal(7, n.GetAttribute("bad", 7));
            Assert.Equal(5L, n.GetAttribute("missing", 5L));
            Assert.Equal(1.5f, n.GetAttribute("f", 0f));
            Assert.True(n.GetAttribute("t", false));
            // Ticks of 0 parse to DateTime.MinValue, so the DateTime.Now default must not win when
            // the attribute is present.
            Assert.Equal(DateTime.MinValue, n.GetAttribute("ticks", DateTime.Now));
            Assert.Equal("v", n.GetAttribute("s", "default"));
        }
    }
}
