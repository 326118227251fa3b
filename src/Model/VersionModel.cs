/*
 * Describes one application version, linking its number and display string to the application's
 * Guid and its own version Guid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CrashReporter.Model {
    public class VersionModel : BaseModel {
        [Required]
        public int VersionNumber { get; set; }
        [Required]
        public string VersionString { get; set; }
        [Required]
        public Guid AppGuid { get; set; }
        [Required]
        public Guid VersionGuid { get; set; }
    }
}
