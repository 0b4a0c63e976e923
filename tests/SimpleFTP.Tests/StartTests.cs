using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Xunit;

namespace SimpleFTP.Tests
{
    public class StartTests
    {
        // WPF does not run here, so the start job is checked in the built app: the page that
        // App.xaml starts must be compiled into the app's resources, where WPF looks it up.
        [Fact]
        public void StartupUriIsCompiledIntoTheApp()
        {
            string startupUri = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "App.xaml"))
                .Root.Attribute("StartupUri").Value;
            Assembly app = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SimpleFTP.dll"));

            using (Stream stream = app.GetManifestResourceStream(app.GetName().Name + ".g.resources"))
            using (ResourceReader reader = new ResourceReader(stream))
            {
                var names = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key);
                Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), names);
            }
        }
    }
}
