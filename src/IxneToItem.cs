/*
 * Holds one received device record and two static list operations over such records. ApplyFilters
 * recomputes every item's visible flag from the saved application settings, then hands the same
 * list to Sort, which reorders it in place by the chosen field and direction. Sorting ignores
 * visibility, so hidden items stay in the list and are sorted along with visible ones.
 */
using IxneTo.Properties;
using System;
using System.Collections.Generic;
namespace IxneTo
{
    public class IxneToItem
    {
        /// <summary>
        /// Compared against the filterMinimumRSSIValue setting; values strictly below it hide the
        /// item.
        /// </summary>
        public int rssi { get; set; }
        public string id { get; set; }
        public string description { get; set; }
        public uint serialNumber { get; set; }
        public int rorg { get; set; }
        public bool locked { get; set; }
        public int state { get; set; }
        public int input { get; set; }
        /// <summary>
        /// When false, ApplyFilters hides the item unless the filterOfflineProducts setting is on.
        /// </summary>
        public bool enabled { get; set; }
        /// <summary>
        /// Rewritten from scratch by each ApplyFilters call.
        /// </summary>
        public bool visible { get; set; }
        public DateTime lastReceived { get; set; }

        /// <summary>
        /// Marks the new item enabled and visible and stamps it with the current local time.
        /// </summary>
        public IxneToItem(int receptionLevel, string idIn, string descriptionIn, uint serialIn, int rorgIn, int inputIn, int stateIn)
        {
            rssi = receptionLevel;
            id = idIn;
            description = descriptionIn;
            serialNumber = serialIn;
            rorg = rorgIn;
            input = inputIn;
            state = stateIn;
            enabled = true;
            visible = true;
            lastReceived = DateTime.Now;
        }

        /// <summary>
        /// Leaves every property at its default: visible and enabled false, strings null,
        /// lastReceived DateTime.MinValue.
        /// </summary>
        public IxneToItem() { }

        static public void Sort(List<IxneToItem> items, SortField field, SortOrder order)
        {
            // A null or empty list, or SortOrder.None, leaves the list untouched.
            if (items == null || items.Count == 0 || order == SortOrder.None)
                return;

            Comparison<IxneToItem> c = (x, y) => {
                int result = 0;
                switch (field)
                {
                    case SortField.Description:
                        // Ordinal comparison is case-sensitive by character code, so "Z" sorts
                        // before "a".
                        result = string.Compare(x.description, y.description, StringComparison.Ordinal);
                        break;
                    case SortField.SerialNumber:
                        result = x.serialNumber.CompareTo(y.serialNumber);
                        break;
                    case SortField.Id:
                        result = string.Compare(x.id, y.id, StringComparison.Ordinal);
                        break;
                    case SortField.RSSI:
                        result = x.rssi.CompareTo(y.rssi);
                        break;
                    case SortField.LastReceived:
                        result = x.lastReceived.CompareTo(y.lastReceived);
                        break;
                    // An unrecognised field makes all items compare equal; List.Sort is not
                    // stable, so their order may still change.
                    default:
                        break;
                }

                // Any order other than Ascending reverses the result: serials 5 and 9 give -1,
                // negated to 1, so 9 comes first.
                if (order != SortOrder.Ascending)
                    result = -result;

                return result;
            };

            items.Sort(c);
        }

        static public void ApplyFilters(List<IxneToItem> items, SortField CurrentSortField, SortOrder CurrentSortOrder)
        {
            foreach (IxneToItem item in items)
            {
                // Starts each item hidden so only the current settings decide visibility.
                item.visible = false;

                // Each enabled type filter can only switch an item on, so an item appears if any
                // matching type filter is set. The IxneTo+ and switch RORGs each get their own
                // filter and every other code falls under the "other products" filter.
                if ((bool)Settings.Default["filterIxneTo"] && item.rorg == EnOcean_app.IXNETO_RORG)
                {
                    item.visible = true;
                }
                if ((bool)Settings.Default["filterSwitch"] && item.rorg == EnOcean_app.SWITCH_RORG)
                {
                    item.visible = true;
                }
                if ((bool)Settings.Default["filterOtherProducts"] && item.rorg != EnOcean_app.SWITCH_RORG && item.rorg != EnOcean_app.IXNETO_RORG)
                {
                    item.visible = true;
                }
                if (item.visible) // only applying additional filters if the type of product matches
                {
                    // With a minimum of -70, an item at -75 is hidden while one at -70 stays
                    // visible.
                    if ((bool)Settings.Default["filterMinimumRSSI"])
                    {
                        int minimumRSSI = (int)Settings.Default["filterMinimumRSSIValue"];
                        if (item.rssi < minimumRSSI)
                        {
                            item.visible = false;
                            // Skips the remaining checks because the item is already hidden.
                            continue;
                        }
                    }
                    if ((bool)Settings.Default["filterSpecificDescription"])
                    {
                        string partialDescription = Settings.Default["filterSpecificDescriptionString"].ToString();
                        // Case-sensitive substring match; an empty filter string matches every
                        // description, and description must not be null here.
                        if (!item.description.Contains(partialDescription))
                        {
                            item.visible = false;
                            continue;
                        }
                    }
                    if (!(bool)Settings.Default["filterOfflineProducts"] && item.enabled == false)
                    {
                        item.visible = false;
                    }
                }
            }
            // Sorting runs after filtering and covers hidden items too.
            Sort(items, CurrentSortField, CurrentSortOrder);
        }
    }
}
