namespace CBT_Application.Models
{
    public class Question
    {
        public int Id { get; set; }
        public int SubjectId { get; set; }
        public Subject? Subject { get; set; }

        /// <summary>"Objective" or "Theory".</summary>
        public string QuestionType { get; set; } = "Objective";
        public string QuestionText { get; set; } = string.Empty;
        public string? OptionA { get; set; }
        public string? OptionB { get; set; }
        public string? OptionC { get; set; }
        public string? OptionD { get; set; }
        public string? CorrectAnswer { get; set; }
        public string? ImagePath { get; set; }
        public int? QuestionNumber { get; set; }

        /// <summary>Questions sharing a group stay together (a passage and its questions).</summary>
        public int? GroupId { get; set; }

        /// <summary>A reference passage: shown, never answered or scored.</summary>
        public bool IsReference { get; set; }

        /// <summary>Marks of a theory question; 0 means ExamScoringService.DefaultTheoryMarks.</summary>
        public int MaxScore { get; set; }
        public string? ModelAnswer { get; set; }

        /// <summary>Comma-separated keywords for AI marking.</summary>
        public string? Keywords { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
