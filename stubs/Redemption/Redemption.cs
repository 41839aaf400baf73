// Stand-in for the Redemption library (the interop of its "Redemption" type library), with only
// what OutlookAccess uses: MAPITable, which reads chosen MAPI properties of every item of an Items
// collection of the Outlook stand-in (stubs/Outlook) row by row.
// A row is an object[] with one value per column: PR_ENTRYID (0x0FFF0102) gives the item's entry
// id as bytes, PR_LAST_MODIFICATION_TIME (0x30080040) the last write time of its .eml file; any
// other property gives the error MAPI_E_NOT_FOUND (-2147221233) as an int, as MAPI does for a
// property an item lacks. GetRow returns null after the last row.
using System;
using System.Collections;
using System.Linq;

namespace Redemption
{
    public class MAPITable
    {
        private const int PR_ENTRYID = 0x0FFF0102;
        private const int PR_LAST_MODIFICATION_TIME = 0x30080040;
        private const int MAPI_E_NOT_FOUND = -2147221233;

        private object item;
        private object columns;
        private IEnumerator rows;

        public object Item
        {
            get { return item; }
            set { item = value; rows = null; }
        }

        public object Columns
        {
            get { return columns; }
            set { columns = value; }
        }

        public void GoToFirst()
        {
            rows = ((IEnumerable)item).GetEnumerator();
        }

        public object GetRow()
        {
            if (rows == null) GoToFirst();
            if (!rows.MoveNext()) return null;
            Outlook.MailItem mail = (Outlook.MailItem)rows.Current;
            string id = mail.EntryID;
            ArrayList row = new ArrayList();
            foreach (object column in (IEnumerable)columns)
            {
                int tag = Convert.ToInt32(column);
                if (tag == PR_ENTRYID)
                    row.Add(Enumerable.Range(0, id.Length / 2).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray());
                else if (tag == PR_LAST_MODIFICATION_TIME)
                    row.Add(mail.LastModificationTime);
                else
                    row.Add(MAPI_E_NOT_FOUND);
            }
            return row.ToArray();
        }
    }
}
