// Stand-in for the class that mgmtclassgen generates for WMI's Win32_LogicalDisk
// (ROOT.CIMV2.Win32.Logicaldisk), with only the members that WizFileUtils.getLocalDrives uses.
// It reads DriveInfo instead of WMI; compiled into Wizards.exe as the generated file would be.
//
// - GetInstances("drivetype = N") gives the ready drives whose DriveType is N (WMI and .NET number
//   the kinds alike: 2 removable, 3 local disk, 4 network, 5 CD); any other condition gives all.
// - Name is the drive without its trailing separator, as WMI gives it ("C:"); the root "/" stays.
using System;
using System.Collections;
using System.IO;

namespace ROOT.CIMV2.Win32
{
    public class Logicaldisk
    {
        private string name;

        private Logicaldisk(DriveInfo d)
        {
            name = d.Name.Length > 1 ? d.Name.TrimEnd('\\', '/') : d.Name;
        }

        public string Name
        {
            get { return name; }
        }

        public static ArrayList GetInstances(string condition)
        {
            int type = -1;
            string[] parts = condition == null ? new string[0] : condition.Split('=');
            if (parts.Length == 2 && parts[0].Trim().ToLower() == "drivetype")
                type = int.Parse(parts[1].Trim());
            ArrayList disks = new ArrayList();
            foreach (DriveInfo d in DriveInfo.GetDrives())
                if (d.IsReady && (type < 0 || (int)d.DriveType == type))
                    disks.Add(new Logicaldisk(d));
            return disks;
        }
    }
}
