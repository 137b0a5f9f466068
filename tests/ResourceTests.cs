using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class ResourceTests {
  static readonly Assembly app = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Trimly.dll"));
  static readonly XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";

  // Every name App.cs looks up must be in the window with the type it casts to: FindName gives
  // null for a missing one and a cast to another type throws.
  [Fact]
  public void WindowHoldsEveryNamedElementWithItsType() {
    var ui = XDocument.Load(app.GetManifestResourceStream("ui"));
    Assert.Null(ui.Root.Attribute(x + "Class"));
    var named = ui.Descendants().Where(e => e.Attribute(x + "Name") != null)
      .ToDictionary(e => e.Attribute(x + "Name").Value);
    var code = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "App.cs.txt"));
    var uses = Regex.Matches(code, @"(?:Get<(\w+)>|\b(B|T|CopyAddress))\(""(\w+)""").Select(m =>
      (m.Groups[3].Value, m.Groups[2].Value == "B" ? "Button" : m.Groups[2].Value != "" ? "TextBlock" : m.Groups[1].Value))
      .Concat(new [] {"screen", "timeline", "actions", "bracketL", "bracketR"}.Select(n => (n, "UIElement")))
      .Concat(new [] {"choose", "open", "save", "defaults", "close", "cashCopy", "paypalCopy", "cashOpen"}
        .Select(n => (n, "Button"))).ToList();
    Assert.True(uses.Count > 40);
    foreach (var (name, type) in uses) {
      Assert.True(named.ContainsKey(name), name + " is missing");
      if (type != "UIElement") Assert.Equal(type, named[name].Name.LocalName);
    }
    // App calls Play, Pause and Close on the player, and Idle casts each wave child to a bar.
    Assert.Equal("Manual", (string) named["video"].Attribute("LoadedBehavior"));
    Assert.Empty(named["wave"].Elements());
    var brushes = ui.Root.Descendants().Where(e => e.Name.LocalName == "SolidColorBrush")
      .Select(e => (string) e.Attribute(x + "Key"));
    Assert.Equal(new [] {"accent", "soft", "panel"}, brushes.Where(k => k != null));
  }

  [Fact]
  public void IconIsAnIcoWithAnImage() {
    var r = new BinaryReader(app.GetManifestResourceStream("icon"));
    Assert.Equal(0, r.ReadUInt16());
    Assert.Equal(1, r.ReadUInt16());
    Assert.True(r.ReadUInt16() >= 1);
  }
}
