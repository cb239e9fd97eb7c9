/*
 * A subject belonging to one class; its stored name already ends with the class name, which is
 * added on creation.
 */
namespace CBT_Application.Models
{
    public class Subject
    {
        public int Id { get; set; }
        public string SubjectName { get; set; } = string.Empty;
        public int ClassId { get; set; }
        public Class? Class { get; set; }
        public string? Description { get; set; }
    }
}
