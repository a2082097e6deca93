/*
 * Progress snapshot of a transfer: percentage done, total bytes and estimated time remaining.
 */
using System;

namespace DesktopConnect.API.Model
{
    public class TransferProgress
    {
        public float Percentage { get; set; }
        public long TotalBytes { get; set; }
        public TimeSpan EstimatedTimeRemaining { get; set; }
    }
}
