using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Models
{
    public class Student
    {
        public int Id { get; set; }
        public string? RegistrationNumber { get; set; }

        [Required]
        public string FirstName { get; set; } = string.Empty;

        [Required]
        public string LastName { get; set; } = string.Empty;

        [NotMapped]
        public string FullName => $"{FirstName} {LastName}";

        public int? ClassId { get; set; }

        /// <summary>Deleting a class leaves its students without one (shown as "N/A").</summary>
        [DeleteBehavior(DeleteBehavior.SetNull)]
        public Class? Class { get; set; }

        /// <summary>BCrypt hash; Students/BulkUpload sets it to the hash of the registration number.</summary>
        public string? Password { get; set; }

        public string? ImagePath { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
