/*
 * Defines the stored records: an application's name and id, and the details of one crash captured
 * from an exception. Each record carries creation and update timestamps from the base class.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CrashReporter.Model
{
    /// <summary>
    /// The timestamps every stored model carries.
    /// </summary>
    public class BaseModel
    {
        public DateTime DateCreated { get; set; }
        public DateTime DateUpdated { get; set; }
    }
    public class ApplicationModel:BaseModel
    {
        [Required]
        public string AppName { get; set; }
        [Required]
        public Guid AppGuid { get; set; }
    }
    public class CrashModel : BaseModel
    {
        public string ApplicationName { get; set; }
        public string Version { get; set; }
        public int HResult { get; set; }
        [Required]
        public string Message { get; set; }
        public string Source { get; set; }
        public string StackTrace { get; set; }
        /// <summary>
        /// Copies the exception's HResult, message, source and stack trace and stamps both dates in
        /// local time. StackTrace is null for an exception that was never thrown.
        /// </summary>
        public static CrashModel Create(Exception exception,string appName,string version)
        {
            return new CrashModel
            {
                DateCreated = DateTime.Now,
                DateUpdated = DateTime.Now,
                HResult = exception.HResult,
                Message = exception.Message,
                Source = exception.Source,
                StackTrace = exception.StackTrace,
                Version = version,
                ApplicationName = appName
            };
        }
        
    }
}
