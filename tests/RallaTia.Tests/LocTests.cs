/*
 * Exercises the shared Loc singleton: switching language, the change notification that refreshes
 * indexer bindings, formatted lookups, and the fallbacks for an unsupported language and an
 * unknown key.
 */
using System.ComponentModel;
using RallaTia.Core.I18n;

namespace RallaTia.Tests;

public class LocTests
{
    [Fact]
    public void Loc_switches_language_notifies_bindings_and_formats()
    {
        var loc = Loc.Instance;
        var changed = new List<string?>();
        PropertyChangedEventHandler h = (_, e) => changed.Add(e.PropertyName);
        // Loc.Instance is shared by all tests, so the handler is removed in the finally block to
        // avoid collecting events from other tests.
        loc.PropertyChanged += h;
        try
        {
            loc.SetLanguage("en");
            Assert.Equal("Settings", loc["nav.settings"]);
            // "Item[]" is the property name raised for an indexer, which makes every loc["..."]
            // binding re-read its text.
            Assert.Contains("Item[]", changed);
            Assert.Equal("Step 2 of 5: Disks", Loc.T("scan.step", 2, 5, Loc.T("module.storage")));
            loc.SetLanguage("de");
            // An unsupported language falls back to French.
            Assert.Equal("fr", loc.Language);
            Assert.Equal("Paramètres", loc["nav.settings"]);
            // An unknown key returns the key itself.
            Assert.Equal("no.such.key", Loc.T("no.such.key"));
        }
        finally { loc.PropertyChanged -= h; }
    }
}
