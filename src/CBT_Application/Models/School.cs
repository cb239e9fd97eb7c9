/*
 * The school's settings: licence fields, plus the results portal URL and API key that
 * ResultUploadService needs before it uploads anything.
 */
namespace CBT_Application.Models
{
    public class School
    {
        public int Id { get; set; }
        public string SchoolName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int MaxComputers { get; set; }
        public DateTime LicenseExpiryDate { get; set; }
        public DateTime? LastStartupUtc { get; set; }
        public string? PortalUrl { get; set; }
        public string? ApiKey { get; set; }
    }
}
