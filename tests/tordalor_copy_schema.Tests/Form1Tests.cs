using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using tordalor_copy_schema;
using Xunit;

namespace tordalor_copy_schema.Tests
{
    /// <summary>
    /// An X server of the tests' own, as Mono's WinForms needs a display. It is stopped, and its
    /// socket gone, before this process ends, so that a run started next can't lose a reused
    /// display's socket to its cleanup; a shell ends it if this process dies first.
    /// </summary>
    public sealed class XDisplay : IDisposable
    {
        readonly int _server;

        public XDisplay()
        {
            // Xvfb writes its display number once it listens, and signals USR1 to its parent (when it
            // starts with USR1 ignored) once it is ready for clients, as xvfb-run waits for.
            string script = string.Format("f=$(mktemp); trap r=1 USR1; " +
                "(trap '' USR1; exec Xvfb -displayfd 3 -nolisten tcp -noreset -screen 0 1024x768x24 3>$f 2>/dev/null) & x=$!; " +
                "while [ -z $r ] && kill -0 $x 2>/dev/null; do sleep 0.1; done; cat $f; echo $x; rm -f $f; " +
                "while kill -0 {0} 2>/dev/null; do sleep 1; done; kill $x", Process.GetCurrentProcess().Id);
            var shell = Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("DISPLAY", ":" + shell.StandardOutput.ReadLine().Trim());
            _server = int.Parse(shell.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            Process.Start("sh", "-c \"kill " + _server + "; while kill -0 " + _server + " 2>/dev/null; do sleep 0.1; done\"").WaitForExit();
        }
    }

    public class Form1Tests : IClassFixture<XDisplay>
    {
        /// <summary>
        /// Answers the message boxes the code shows, from their own modal loop: records caption and
        /// text, then clicks the asked button or closes the box.
        /// </summary>
        sealed class Dialogs : IDisposable
        {
            public readonly List<string> Seen = new List<string>();
            public readonly List<bool> MainFormOpen = new List<bool>();
            readonly HashSet<Form> answered = new HashSet<Form>();
            readonly Timer timer = new Timer { Interval = 50 };

            public Dialogs(string answer = null)
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1) && answered.Add(f)).ToList())
                    {
                        // Mono's MessageBoxForm keeps its message in this field.
                        var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Seen.Add(box.Text + "|" + (text == null ? "" : text.GetValue(box)));
                        MainFormOpen.Add(Application.OpenForms.OfType<Form1>().Any());
                        Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer);
                        if (button != null)
                            button.PerformClick();
                        else
                            box.Close();
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                timer.Dispose();
            }
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        static Form1 ShownForm()
        {
            var form = new Form1();
            form.set_source("127.0.0.1");
            form.set_dest("127.0.0.1");
            form.Show();
            return form;
        }

        [Fact]
        public void ParsesSourceDestPassAndAuto()
        {
            Type program = typeof(Form1).Assembly.GetType("tordalor_copy_schema.Program");
            MethodInfo parse = program.GetMethod("pars_arg", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo autoRun = program.GetField("autoRun", BindingFlags.NonPublic | BindingFlags.Static);
            using (var form = new Form1())
            {
                Func<string[], bool> run = args => { autoRun.SetValue(null, false); return (bool)parse.Invoke(null, new object[] { args, form }); };

                Assert.True(run(new[] { "-x", "-source", "srcHost", "-dest", "destHost", "-pass", "x", "-auto" }));
                Assert.Equal("srcHost", Find<TextBox>(form, "sourceAddress").Text);
                Assert.Equal("destHost", Find<TextBox>(form, "destAddress").Text);
                Assert.True((bool)autoRun.GetValue(null));

                // The password's value is consumed, even when it looks like a flag.
                Assert.True(run(new[] { "-pass", "-auto" }));
                Assert.False((bool)autoRun.GetValue(null));

                // A flag with no value ends parsing with false; what came before it stays.
                Assert.False(run(new[] { "-source", "otherHost", "-dest" }));
                Assert.Equal("otherHost", Find<TextBox>(form, "sourceAddress").Text);
                Assert.Equal("destHost", Find<TextBox>(form, "destAddress").Text);
            }
        }

        [Fact]
        public void RunReachesTheSourceServerAndReportsItsError()
        {
            using (var dialogs = new Dialogs())
            using (Form1 form = ShownForm())
            {
                Button run = Find<Button>(form, "buttonRun");
                run.PerformClick();

                string error = Assert.Single(dialogs.Seen);
                Assert.StartsWith("Error|read_scope_from_source : ", error);
                var status = Find<ListBox>(form, "statuslistBox").Items.Cast<string>().ToList();
                Assert.Equal(@"Source = 127.0.0.1\tordalor_db", status[1]);
                Assert.Equal(error.Substring("Error|".Length), status.Last());
                Assert.True(run.Enabled);
            }
        }

        [Fact]
        public void CleanAsksFirstThenReportsTheServersError()
        {
            using (var dialogs = new Dialogs("No"))
            using (Form1 form = ShownForm())
            {
                var status = Find<ListBox>(form, "statuslistBox");
                status.Items.Add("before");
                Find<Button>(form, "buttonClean").PerformClick();
                Assert.Equal("Delete TORDALOR|Delete the TORDALOR_DB database  on server 127.0.0.1\\tordalor_db \nAre you sure ?", Assert.Single(dialogs.Seen));
                Assert.Equal(new[] { "before" }, status.Items.Cast<string>());
            }
            using (var dialogs = new Dialogs("Yes"))
            using (Form1 form = ShownForm())
            {
                Find<Button>(form, "buttonClean").PerformClick();

                Assert.Equal(2, dialogs.Seen.Count);
                Assert.StartsWith("Error|Error : ", dialogs.Seen[1]);
                var status = Find<ListBox>(form, "statuslistBox").Items.Cast<string>();
                Assert.Equal(new[] { @"Start clean TORDALOR schema on 127.0.0.1\tordalor_db", dialogs.Seen[1].Substring("Error|".Length) }, status);
            }
        }

        [Fact]
        public void AutoRunsTheCopyWithoutTheForm()
        {
            using (var dialogs = new Dialogs())
            {
                typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-source", "127.0.0.1", "-dest", "127.0.0.1", "-pass", "x", "-auto" } });

                Assert.StartsWith("Error|read_scope_from_source : ", Assert.Single(dialogs.Seen));
                Assert.False(dialogs.MainFormOpen.Single());
            }
        }
    }
}
