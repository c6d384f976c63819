using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace tordalor_setup_new.Tests
{
    public class StartWindowTests
    {
        [Fact]
        public void StartWindowResourceIsWhereAppsStartupUriResolves()
        {
            string app = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../009_tordalorsetupnew/src/App.xaml"));
            string startupUri = Regex.Match(app, "StartupUri=\"([^\"]+)\"").Groups[1].Value;
            // WPF resolves App's relative StartupUri against the application's root, where the markup
            // compiler names a page's BAML by its lower-cased path, .baml for .xaml.
            string expected = Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant();

            var assembly = typeof(check_util).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("tordalor_setup_new.g.resources")))
            {
                Assert.Contains(expected, reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
            }
        }
    }
}
