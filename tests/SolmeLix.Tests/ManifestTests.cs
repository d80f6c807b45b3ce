/*
 * Reads manifest.json from the test output folder and checks three things: it lists exactly these
 * two action UUIDs in this order, and the code path for the current OS, the property inspector and
 * the icon all name files beside it. The icon is stored without an extension, so ".png" is added
 * before the existence check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace SolmeLix.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void ManifestNamesTheHandledActionsAndFilesInTheOutput()
        {
            string folder = AppContext.BaseDirectory;
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))!;

            // Assert.Equal compares the two sequences element by element, so a missing, extra or
            // reordered action fails.
            Assert.Equal(new[] { "com.alnolia.midi.note", "com.alnolia.midi.dial" },
                manifest["Actions"]!.AsArray().Select(a => (string)a!["UUID"]!));
            Assert.True(File.Exists(Path.Combine(folder, (string)manifest[OperatingSystem.IsWindows() ? "CodePathWin" : "CodePathMac"]!)));
            Assert.True(File.Exists(Path.Combine(folder, (string)manifest["PropertyInspectorPath"]!)));
            Assert.True(File.Exists(Path.Combine(folder, (string)manifest["Icon"]! + ".png")));
        }
    }
}
