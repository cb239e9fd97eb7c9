/*
 * Builds a student's dashboard from the StudentId claim. The student and their class are loaded,
 * and the active exams for that class are joined in memory with the student's attempts to form one
 * ExamCard per exam. Each card records whether an attempt exists and its status, using NotStarted
 * when there is none. If the claim is missing, is not an integer or matches no student, the page
 * renders with empty defaults.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CBT_Application.Pages
{
    /// <summary>
    /// Only principals authenticated by the StudentCookie scheme and holding the Student role reach
    /// the handler.
    /// </summary>
    [Authorize(Roles = "Student", AuthenticationSchemes = "StudentCookie")]
    public class StudentDashboardModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public string RegistrationNumber { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public List<ExamCard> AvailableExams { get; set; } = new();

        public StudentDashboardModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }
        public string? ImagePath { get; set; }

        public async Task OnGetAsync()
        {
            // The StudentId claim carries the student's database Id; a missing or non-numeric
            // value leaves every property at its default.
            var studentIdClaim = User.FindFirst("StudentId");

            // Only try-parse; no redirect
            if (studentIdClaim != null && int.TryParse(studentIdClaim.Value, out var studentId))
            {
                var student = await _dbContext.Students
                    .Include(s => s.Class)
                    .FirstOrDefaultAsync(s => s.Id == studentId);

                if (student != null)
                {
                    RegistrationNumber = student.RegistrationNumber;
                    FullName = student.FullName;
                    ImagePath = student.ImagePath;
                    ClassName = student.Class?.ClassName ?? "N/A";

                    // Load active exams for student's class
                    var activeExams = await _dbContext.Exams
                        .Include(e => e.Subject)
                        .Where(e => e.ClassId == student.ClassId && e.IsActive)
                        .ToListAsync();

                    // Load existing attempts
                    var attempts = await _dbContext.ExamAttempts
                        .Where(a => a.StudentId == studentId)
                        .ToListAsync();

                    var examIds = activeExams.Select(e => e.Id).ToHashSet();
                    // Attempts are narrowed to the active exams and keyed by ExamId. ToDictionary
                    // throws on a repeated key, so this requires at most one attempt per exam for
                    // the student.
                    var attemptDict = attempts
                        .Where(a => examIds.Contains(a.ExamId))
                        .ToDictionary(a => a.ExamId);

                    // Example: active exams 4 and 7 with one attempt on exam 7 give two cards.
                    // Card 4 has HasAttempt false, no AttemptId and Status NotStarted; card 7 has
                    // HasAttempt true, that attempt's Id and its stored Status.
                    AvailableExams = activeExams.Select(e =>
                    {
                        attemptDict.TryGetValue(e.Id, out var attempt);
                        return new ExamCard
                        {
                            ExamId = e.Id,
                            Title = e.Title,
                            SubjectName = e.Subject.SubjectName,
                            DurationMinutes = e.DurationMinutes,
                            Instructions = e.Instructions,
                            HasAttempt = attempt != null,
                            AttemptId = attempt?.Id,
                            Status = attempt == null ? "NotStarted" : attempt.Status
                        };
                    }).ToList();
                }
            }
        }

            /// <summary>
            /// View model for one exam tile; AttemptId is null and Status is NotStarted when the
            /// student has no attempt.
            /// </summary>
            public class ExamCard
            {
                public int ExamId { get; set; }
                public string Title { get; set; } = string.Empty;
                public string SubjectName { get; set; } = string.Empty;
                public int DurationMinutes { get; set; }
                public string? Instructions { get; set; }
                public bool HasAttempt { get; set; }
                public int? AttemptId { get; set; }
                public string Status { get; set; } = string.Empty;
            }
    }
}
