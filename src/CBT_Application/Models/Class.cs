/*
 * A class of students, with a required name, an optional description and a creation time;
 * subjects, exams and students refer to it by ClassId.
 */
using System.ComponentModel.DataAnnotations;

namespace CBT_Application.Models
{
    public class Class
    {
        public int Id { get; set; }

        [Required]
        public string ClassName { get; set; } = string.Empty;

        public string? Description { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
