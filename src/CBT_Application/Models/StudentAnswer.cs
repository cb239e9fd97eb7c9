/*
 * One answer in an attempt: an option for objective questions or free text for theory ones, plus
 * the fields that AiMarkingService and approval fill in.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CBT_Application.Models
{
    public class StudentAnswer
    {
        public int Id { get; set; }
        public int AttemptId { get; set; }

        [ForeignKey(nameof(AttemptId))]
        public ExamAttempt ExamAttempt { get; set; } = null!;

        public int QuestionId { get; set; }
        public string? SelectedOption { get; set; }
        public string? AnswerText { get; set; }
        public bool IsCorrect { get; set; }
        public DateTime AnsweredAt { get; set; }
        public bool AiMarked { get; set; }
        public bool AiApproved { get; set; }
        /// <summary>
        /// AiMarkingService sets this to the question's marks times the share of keywords found,
        /// and sets AiMarked with it.
        /// </summary>
        public int? AiSuggestedScore { get; set; }
        public string? AiFeedback { get; set; }
        public int? FinalScore { get; set; }
    }
}
