/*
 * Compares two FileSystemInfo objects by LastWriteTime, oldest first, for use with non-generic
 * sorts such as ArrayList.Sort.
 */
using System;
using System.IO;
using System.Collections;

namespace Synopsis.Globals
{
    public class FileSystemInfoComparer : IComparer
    {
        public FileSystemInfoComparer()
        {

        }
        public int Compare(Object x, Object y)
        {
            DateTime dateX = ((FileSystemInfo)x).LastWriteTime;
            DateTime dateY = ((FileSystemInfo)y).LastWriteTime;
            return dateX.CompareTo(dateY);
        }    
    }
}
