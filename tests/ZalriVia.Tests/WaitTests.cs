/*
 * Tests the Wait dialog by reading its result right after construction. The constructor returns
 * only once the dialog has closed, whether by countdown or when its BackgroundWorker finishes. A
 * bool Result from the worker maps to Yes or No, and an exception from the worker reaches the
 * caller.
 */
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalriVia.Tests
{
    public class WaitTests
    {
        [Fact]
        public void CountdownClosesWithOk()
        {
            Wait wait = new Wait("Counting down...", 1.0);
            Assert.Equal(DialogResult.OK, wait.DialogResult);

            // Once closed, the countdown stops.
            Assert.False(((Timer)typeof(Wait).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wait)).Enabled);
        }

        [Fact]
        public void WorkerRunsToTheEndWithItsArgument()
        {
            int reached = 0;
            new Wait("Working...", new Bitmap(16, 16), (sender, e) =>
            {
                // Progress runs from 0 to 98 in steps of 2, each with a text.
                for (int i = 0; i < 50; i++)
                    ((BackgroundWorker)sender).ReportProgress(i * 2, "step " + i);
                // The argument 42 reaches this line only if the worker ran to its end before the
                // constructor returned.
                reached = (int)e.Argument;
            }, 42);
            Assert.Equal(42, reached);
        }

        [Theory]
        [InlineData(true, DialogResult.Yes)]
        [InlineData(false, DialogResult.No)]
        public void BooleanWorkerGivesYesOrNo(bool result, DialogResult expected)
        {
            Assert.Equal(expected, new Wait("Deciding...", null, (sender, e) => e.Result = result).DialogResult);
        }

        [Fact]
        public void AFailingWorkerThrowsToTheCaller()
        {
            // The worker's exception, message included, is rethrown from the constructor.
            Assert.Equal("broken", Assert.Throws<System.InvalidOperationException>(() =>
                new Wait("Deciding...", null, (sender, e) => { throw new System.InvalidOperationException("broken"); })).Message);
        }
    }
}
