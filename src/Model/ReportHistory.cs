/*
 * Holds one stored prompt time; the newest one gates the next crash prompt.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CrashReporter.Model
{
    public class ReportHistory
    {
      public DateTime Time { get; set; }
    }
}
