/*
 * Keeps static running totals of processed bytes and items plus a label for the current indexing
 * stage, read through properties. The additions are plain unsynchronised updates.
 */
using System;

namespace Synopsis.IndexerCore
{
    public class ProgressMonitor
    {
        static long totalBytes;
        static long totalFiles;
        static string lastArea;

        /// <summary>
        /// syncron
        /// </summary>
        public static void reset()
        {
            totalBytes = 0;
            totalFiles = 0;
            // After reset the area is an empty string; before the first reset it is null.
            lastArea = String.Empty;
        }

        public static void addProcessedByte(long bytes)
        {
            totalBytes += bytes;
        }

        public static void addProcessedItems(long items)
        {
            totalFiles += items;
        }

        public static void setLastArea(string area)
        {
            lastArea = area;
        }

        public static string LastArea
        {
            get
            {
                return lastArea;
            }
        }

        public static long ProcessedItems
        {
            get
            {
                return totalFiles;
            }
        }

        public static long ProcessedBytes
        {
            get
            {
                return totalBytes;
            }
        }
    }
}
