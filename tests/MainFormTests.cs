using System.Windows.Forms;
using Xunit;

// Mono's WinForms crashes when xunit runs tests in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipSyncProApp.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void Start_ListsTheTwoSampleEntries()
        {
            using (var form = new MainForm())
            {
                var list = Find<ListView>(form);
                Assert.Equal(2, list.Items.Count);
                Assert.Equal("kubectl get pods -n production -o wide", list.Items[1].SubItems[2].Text);
            }
        }

        private static T Find<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T found) return found;
                var inner = Find<T>(child);
                if (inner != null) return inner;
            }
            return null;
        }
    }
}
