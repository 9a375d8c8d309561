/*
 * One punch read from a terminal: who, how they were verified, in or out, when, and the work code.
 */
using System;

namespace ZkSyncAgent.Models
{
    public class AttendanceLog
    {
        public string EnrollNumber { get; set; } = "";
        public int VerifyMode { get; set; }
        public int InOutMode { get; set; }
        public DateTime Time { get; set; }
        public int WorkCode { get; set; }
    }
}
