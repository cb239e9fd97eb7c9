/*
 * An exam set for one class and one subject, lasting DurationMinutes. The Exams page starts it by
 * setting IsActive and stops it by clearing the flag.
 */
namespace CBT_Application.Models
{
    public class Exam
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public int ClassId { get; set; }
        public Class Class { get; set; } = null!;
        public int SubjectId { get; set; }
        public Subject Subject { get; set; } = null!;
        /// <summary>
        /// The Exams page rejects zero or negative values when it creates an exam.
        /// </summary>
        public int DurationMinutes { get; set; }
        public string? Instructions { get; set; }
        public bool IsActive { get; set; }

        /// <summary>Blank for all questions, or "Objective" / "Theory".</summary>
        public string? QuestionTypeFilter { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
