/*
 * Tests IxneToItem.ApplyFilters and the round trip of devices through IxneTo_master's save file.
 * Settings.Default is shared by every test in the run. The filter test therefore writes fixed
 * switch values back in its finally block. The save test saves through one master and lets a
 * second master load the file. It then clears the list and saves again, so the file holds no
 * device for later tests.
 */
using IxneTo.Properties;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxneTo.Tests
{
    public class ItemTests
    {
        [Fact]
        public void FiltersHideByTypeRssiDescriptionAndOffline()
        {
            // The first argument is the RSSI that the filter compares with filterMinimumRSSIValue.
            // The third is the description that is searched for filterSpecificDescriptionString.
            List<IxneToItem> items = new List<IxneToItem> {
                new IxneToItem(-50, "00000003", "IxneTo+ salon", 0, 210, -1, -1),
                new IxneToItem(-90, "00000001", "IxneTo+ cave", 0, 210, -1, -1),
                new IxneToItem(-40, "00000002", "Interrupteur", 0, 246, -1, -1),
                new IxneToItem(-40, "00000004", "IxneTo+ salle", 0, 210, -1, -1) { enabled = false },
            };
            // With these values each hidden item fails a different rule. 00000001 has -90 dBm,
            // below -80. 00000002 lacks "IxneTo+". 00000004 is disabled while offline products are
            // not shown.
            Settings.Default.filterSwitch = false;
            Settings.Default.filterMinimumRSSI = true;
            Settings.Default.filterMinimumRSSIValue = -80;
            Settings.Default.filterSpecificDescription = true;
            Settings.Default.filterSpecificDescriptionString = "IxneTo+";
            Settings.Default.filterOfflineProducts = false;
            try
            {
                IxneToItem.ApplyFilters(items, SortField.Id, SortOrder.Descending);
                // Sorting reorders the list in place, hidden items included, so all four IDs come
                // back in descending order.
                Assert.Equal(new[] { "00000004", "00000003", "00000002", "00000001" }, items.Select(x => x.id));
                Assert.Equal(new[] { "00000003" }, items.Where(x => x.visible).Select(x => x.id));
            }
            finally
            {
                // These are fixed values, not the ones read before the test. The RSSI threshold
                // and the description string keep this test's values.
                Settings.Default.filterSwitch = true;
                Settings.Default.filterMinimumRSSI = false;
                Settings.Default.filterSpecificDescription = false;
                Settings.Default.filterOfflineProducts = true;
            }
        }

        [Fact]
        public void SavedDevicesAreLoadedBackOffline()
        {
            using (IxneTo_master master = new IxneTo_master())
            {
                master.IxneToItems.Clear();
                master.IxneToItems.Add(new IxneToItem(-60, "0181A001", "IxneTo+", 123456, 210, -1, 1));
                // The second master below reads this file when it is constructed.
                master.SaveIxneToToFile();
            }
            using (IxneTo_master master = new IxneTo_master())
            {
                IxneToItem item = Assert.Single(master.IxneToItems);
                Assert.Equal(123456u, item.serialNumber);
                // A device loaded from the file comes back disabled until it is heard again. The
                // serial number is kept.
                Assert.False(item.enabled);
                // The list line gives the ID, the description and "n°" with the serial, separated
                // by two spaces.
                Assert.StartsWith("0181A001  IxneTo+  n° 123456", (string)Assert.Single(master.listBoxIxneToItems.Items));
                // Clearing and saving again leaves an empty file for the other tests that build an
                // IxneTo_master.
                master.IxneToItems.Clear();
                master.SaveIxneToToFile();
            }
        }
    }
}
