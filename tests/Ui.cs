using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The dialogs and the local server's port are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalviTo.Tests
{
    /// <summary>
    /// Runs a part of the program on a UI thread of its own and acts as a user would: each step
    /// acts on the form on top each time another form comes on top, in order.
    /// </summary>
    static class Ui
    {
        public static T Run<T>(Func<T> program, params Action<Form>[] steps)
        {
            T result = default(T);
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts (a BackgroundWorker's completion)
                // through one control, made on the first thread that made any control. The program
                // has one UI thread and each run here has its own, so the run's thread takes over.
                FieldInfo invoker = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
                Control poster = new Control();
                poster.CreateControl();
                invoker?.SetValue(null, poster);
                int next = 0;
                Form current = null;
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (top == null || top == current || next >= steps.Length) return;
                    current = top;
                    Action<Form> step = steps[next++];
                    // Outside the tick, so that the timer goes on while a step's click opens a dialog.
                    top.BeginInvoke((Action)(() =>
                    {
                        try { step(top); }
                        catch (Exception stepError) { error = error ?? stepError; top.Close(); }
                    }));
                };
                timer.Start();
                try { result = program(); }
                catch (Exception programError) { error = error ?? programError; }
                timer.Stop();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(60000)) throw new TimeoutException("The dialogs did not close.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }

        public static void Click(Control root, string text)
        {
            Button button = All<Button>(root).Single(b => b.Text == text);
            if (!button.Enabled) throw new InvalidOperationException(text + " is disabled.");
            button.PerformClick();
        }

        public static bool Enabled(Control root, string text)
        {
            return All<Button>(root).Single(b => b.Text == text).Enabled;
        }

        /// <summary>
        /// The texts of all labels, one a line.
        /// </summary>
        public static string Labels(Control root)
        {
            return string.Join("\n", All<Label>(root).Select(l => l.Text));
        }
    }
}
