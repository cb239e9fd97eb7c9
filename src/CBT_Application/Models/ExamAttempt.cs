namespace CBT_Application.Models
{
    public class ExamAttempt
    {
        public int Id { get; set; }
        public int ExamId { get; set; }
        public Exam? Exam { get; set; }
        public int StudentId { get; set; }
        public Student Student { get; set; } = null!;

        /// <summary>"InProgress" or "Completed".</summary>
        public string Status { get; set; } = "InProgress";
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastActivity { get; set; }

        /// <summary>Objective score and objective total.</summary>
        public int? Score { get; set; }
        public int? TotalQuestions { get; set; }
        public int? TheoryScore { get; set; }
        public int? TheoryTotal { get; set; }
        public int TheoryPending { get; set; }

        /// <summary>Manual, TimeUp, Violations, ExamStopped or AdminTerminated.</summary>
        public string? SubmitReason { get; set; }

        /// <summary>Violations recorded before a reset or continue; only later ones count.</summary>
        public int ViolationBaseline { get; set; }
    }
}
