/*
 * Checks that the plugin example in the README still compiles against NorsaTecIPlugin.dll, loads
 * from the plugins folder as a tab, fetches a status through the host and can be closed like any
 * other tab. The first csharp block of the README is compiled into plugins/HomeXmlTab.dll before
 * the App starts, and the folder is removed afterwards whatever the outcome.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NorsaTecIPlugin;
using Xunit;

namespace NorsaTec.Tests
{
    public class PluginTests
    {
        [Fact]
        public void ReadmeExamplePluginLoadsAsATabAndFetchesThroughTheHost()
        {
            string readme = File.ReadAllText(Path.Combine(App.Dir, "..", "..", "..", "..", "README.md"));
            // Singleline lets .*? span lines, and the lazy match takes only the first csharp
            // block, so the example must be the README's first one.
            string code = Regex.Match(readme, "```csharp\n(.*?)```", RegexOptions.Singleline).Groups[1].Value;
            string dir = Path.Combine(App.Dir, "plugins");
            Directory.CreateDirectory(dir);
            CompilerParameters cp = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll", Path.Combine(App.Dir, "NorsaTecIPlugin.dll") },
                Path.Combine(dir, "HomeXmlTab.dll"));
            Assert.False(new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, code).Errors.HasErrors);
            try
            {
                Members alice = App.SignIn("alice");
                App.Api(alice, "statuses/update.xml", "status=seen by the plugin");
                using (App app = App.As(alice))
                {
                    TabControl tabs = app.Get<TabControl>("tabControl4");
                    // Tab pages are read on the UI thread through Invoke; Single fails if no tab,
                    // or more than one, implements IWNTwitTab.
                    TabPage tab = (TabPage)app.Form.Invoke(new Func<TabPage>(() => tabs.TabPages.Cast<TabPage>().Single(t => t is IWNTwitTab)));
                    Assert.Single(app.Get<PluginInfo[]>("pluginfos"));
                    // Reload and Box are reached by reflection because the plugin's type exists
                    // only in the assembly compiled at run time.
                    app.Ui(() => tab.GetType().GetMethod("Reload").Invoke(tab, null));
                    Assert.Contains("seen by the plugin", ((TextBox)tab.GetType().GetField("Box").GetValue(tab)).Text);

                    app.Ui(() => tabs.SelectedTab = tab);
                    // The close handler acts on the selected tab, which is why the plugin tab is
                    // selected first.
                    app.Call("CloseTabToolStripMenuItem_Click", null, EventArgs.Empty);
                    Assert.DoesNotContain(tab, (TabPage[])app.Form.Invoke(new Func<TabPage[]>(() => tabs.TabPages.Cast<TabPage>().ToArray())));
                }
            }
            finally
            {
                // The recursive delete also removes the compiled DLL, so other tests start with no
                // plugins.
                Directory.Delete(dir, true);
            }
        }
    }
}
