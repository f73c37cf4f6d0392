/*
 * Runs a call that may open modal windows and closes each window as it appears, checking every 200
 * ms. It returns the call's result and the list of windows it closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Closes every dialog that the call opens, as a user would, and lists them.
    /// </summary>
    public static class UserCloses
    {
        public static T Dialogs<T>(Func<T> call, out List<Form> closed)
        {
            var forms = new List<Form>();
            // A Windows Forms timer ticks through this thread's message loop, which a modal dialog
            // keeps running, so ticks still arrive while call() blocks.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Except(forms).ToList())
                {
                    forms.Add(form);
                    form.Close();
                }
            };
            timer.Start();
            try
            {
                return call();
            }
            finally
            {
                timer.Dispose();
                closed = forms;
            }
        }
    }
}
