/*
 * Keeps the main window's clock list: Discover fills it with the clocks that answer, each once,
 * and the last row, tagged with Protocol 99, adds a clock by its address. Input on the list is
 * turned into the SelectionChanged, DoubleClickSelect and AddSelected events.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Comms
{
    class DiscoveryHelper
    {
        public ClockDiscovery disco = new ClockDiscovery();
        public event EventHandler SelectionChanged;
        public event EventHandler DoubleClickSelect;
        public event EventHandler AddSelected;

        private Form form;
        private ListView list;
        private Button discover;

        public DiscoveryHelper(Form form, ListView list, Button discover)
        {
            this.form = form;
            this.list = list;
            this.discover = discover;
        }

        public void clear_list()
        {
            list.Items.Clear();
            ListViewItem add = new ListViewItem("Add clock...");
            add.Tag = new ClockConnectionInfo { Protocol = 99 };
            list.Items.Add(add);
        }

        private bool is_add_row(ListViewItem item)
        {
            return ((ClockConnectionInfo)item.Tag).Protocol == 99;
        }

        public void lvClocks_Click(object sender, EventArgs e)
        {
            if (list.SelectedItems.Count > 0 && is_add_row(list.SelectedItems[0])) AddSelected?.Invoke(sender, e);
        }

        public void lvClocks_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter) lvClocks_DoubleClick(sender, e);
        }

        public void lvClocks_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(sender, e);
        }

        public void lvClocks_DoubleClick(object sender, EventArgs e)
        {
            if (list.SelectedItems.Count > 0 && !is_add_row(list.SelectedItems[0])) DoubleClickSelect?.Invoke(sender, e);
        }

        /// <summary>
        /// Shares the list's width among the Name/Serial, Address and Model columns.
        /// </summary>
        public void lvClocks_Resize(object sender, EventArgs e)
        {
            if (list.Columns.Count < 3) return;
            int width = list.ClientSize.Width;
            list.Columns[0].Width = width * 2 / 5;
            list.Columns[1].Width = width / 4;
            list.Columns[2].Width = width - list.Columns[0].Width - list.Columns[1].Width;
        }

        public void btnDiscover_Click(object sender, EventArgs e)
        {
            discover.Enabled = false;
            clear_list();
            disco.FindClocks(255, null, 3000, 0, info => { add_clock(info); return false; }, CancellationToken.None)
                .ContinueWith(t => form.BeginInvoke(new MethodInvoker(() => discover.Enabled = true)));
        }

        /// <summary>
        /// Adds the clock that answers at address, if any.
        /// </summary>
        public void ManualAdd(string address)
        {
            disco.FindClocks(255, address, 3000, 0, info => { add_clock(info); return true; }, CancellationToken.None);
        }

        /// <summary>
        /// Adds a checkable row for a clock not yet listed, before the last row, on the UI thread.
        /// </summary>
        private void add_clock(ClockConnectionInfo info)
        {
            form.BeginInvoke(new MethodInvoker(() =>
            {
                foreach (ListViewItem item in list.Items)
                    if (!is_add_row(item) && ((ClockConnectionInfo)item.Tag).CompareTo(info) == 0) return;
                ListViewItem row = new ListViewItem(new string[] { string.Format("{0} ({1})", info.Name, info.ModuleSerial), info.RemoteAddress, info.Model });
                row.Tag = info;
                list.Items.Insert(list.Items.Count - 1, row);
            }));
        }
    }
}
