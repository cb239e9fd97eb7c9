/*
 * Shows signed-in students the result of one of their own attempts. A missing or non-numeric
 * StudentId claim sends them to the login page. An unknown attempt, or one belonging to another
 * student, sends them to the dashboard, and one still in progress sends them back to the exam. The
 * percentage and the theory state are computed by ExamScoringService helpers from the stored
 * totals.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    /// <summary>The signed-in student's own finished attempt: objective score and theory state.</summary>
    [Authorize(AuthenticationSchemes = "StudentCookie", Roles = "Student")]
    public class StudentExamResultsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public StudentExamResultsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public ExamAttempt Attempt { get; set; } = null!;
        public decimal Percentage { get; set; }
        public ExamScoringService.TheoryState TheoryState { get; set; }

        public async Task<IActionResult> OnGetAsync(int attemptId)
        {
            var claim = User.FindFirst("StudentId");
            if (claim == null || !int.TryParse(claim.Value, out var studentId)) return RedirectToPage("/StudentLogin");

            // This is a read-only load, so tracking is off; the exam's subject is included for
            // display.
            var attempt = await _dbContext.ExamAttempts.AsNoTracking()
                .Include(a => a.Exam).ThenInclude(e => e!.Subject)
                .Include(a => a.Student)
                .FirstOrDefaultAsync(a => a.Id == attemptId);

            if (attempt == null || attempt.StudentId != studentId) return RedirectToPage("/StudentDashboard");
            if (attempt.Status == "InProgress") return RedirectToPage("/StudentExam", new { ExamId = attempt.ExamId });

            Attempt = attempt;
            Percentage = ExamScoringService.Percent(attempt.Score, attempt.TotalQuestions);
            TheoryState = ExamScoringService.GetTheoryState(attempt.TheoryTotal, attempt.TheoryPending);
            return Page();
        }
    }
}
