/*
 * Renders the title and body keys as a silent ToastGeneric toast XML string with no indentation,
 * localized through Strings.Get for the requested language.
 */
using System.Xml.Linq;

namespace Renlato.Windows.Platform;

public sealed record RecorderToast(string TitleKey, string BodyKey)
{
    public string Xml(string language) => new XElement(
        "toast",
        new XElement(
            "visual",
            new XElement(
                "binding",
                new XAttribute("template", "ToastGeneric"),
                new XElement("text", Strings.Get(TitleKey, language)),
                new XElement("text", Strings.Get(BodyKey, language)))),
        new XElement("audio", new XAttribute("silent", "true"))).ToString(SaveOptions.DisableFormatting);
}
