// Part of the SmartCare SDK stand-in: one run as the stand-in keeps it in its history file.
using System;

namespace SmartCareSDK
{
    internal class ScanRun
    {
        public DateTime Time { get; set; }

        public string ScanType { get; set; }

        public bool Fixed { get; set; }

        public int Tune { get; set; }

        public int Boost { get; set; }

        public int Secure { get; set; }

        public long TuneSize { get; set; }

        public long BoostSize { get; set; }

        public string Answer { get; set; }
    }
}
