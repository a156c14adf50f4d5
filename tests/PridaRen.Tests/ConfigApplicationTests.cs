/*
 * Checks the XML configuration helpers: a value not yet set reads back as the default, and paths
 * match whatever their case and leading or trailing slashes, each segment lower-cased with a space
 * written as _x0020_, missing elements being created only once.
 */
using System.Xml;

namespace PridaRen.Tests;

public class ConfigApplicationTests
{
    [Fact]
    public void SetsAndGetsConfigurationElements()
    {
        // Resetting Config to null starts from no configuration, whatever an earlier test left in
        // this shared static.
        ConfigApplication.Config = null;
        Assert.Equal("défaut", ConfigApplication.GetConfigElement("/Calcul/Pos 1", "défaut"));
        ConfigApplication.SetConfigElement("/Calcul/Pos 1", "12");
        Assert.Equal("12", ConfigApplication.GetConfigElement("/Calcul/Pos 1", "défaut"));
        Assert.Equal("12", ConfigApplication.GetConfigElement("calcul/pos 1", "défaut"));
        Assert.Contains("<calcul><pos_x0020_1 value=\"12\" /></calcul>", ConfigApplication.Config!.OuterXml);
        Assert.Equal("défaut", ConfigApplication.GetConfigElement("/Calcul/Pos 2", "défaut"));
        Assert.Equal("défaut", ConfigApplication.GetConfigElement("/Calcul/", "défaut"));
    }

    [Fact]
    public void CreateXmlElementCreatesWhatIsMissingOnce()
    {
        XmlDocument doc = new();
        XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Config"))!;
        XmlElement b = ConfigApplication.CreateXmlElement("a/b", root)!;
        Assert.Same(b, ConfigApplication.CreateXmlElement("/a/b/", root));
        Assert.Equal("<Config><a><b /></a></Config>", doc.OuterXml);
        Assert.Equal("calcul/pos_x0020_1", ConfigApplication.GetPathXml("Calcul/Pos 1"));
    }
}
