/*
 * A violation recorded against an exam attempt, with a type, a time and optional details.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CBT_Application.Models
{
    public class Violation
    {
        public int Id { get; set; }
        public int AttemptId { get; set; }

        [ForeignKey(nameof(AttemptId))]
        public ExamAttempt ExamAttempt { get; set; } = null!;

        public string ViolationType { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public string? Details { get; set; }
    }
}
