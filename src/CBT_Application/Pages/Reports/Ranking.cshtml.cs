/*
 * Builds an admin report for one exam. OnGetAsync always loads the exam dropdown and the school
 * name, and calls LoadRankings only when a positive ExamId arrives. LoadRankings keeps each
 * student's newest attempt and ranks the finished ones by percentage, then theory score, then
 * registration number, giving tied students a shared rank. It then lists the exam's class students
 * who have no finished newest attempt. ExamTitle, ClassName and SubjectName stay null when no exam
 * matches.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Reports;

// Ranking of students for one chosen exam, plus the class members who did not submit.
[Authorize(Roles = "Admin")]
public class RankingModel : PageModel
{
    private readonly ApplicationDbContext _dbContext;
    private readonly ExamScoringService _scoring;

    public List<Exam> Exams { get; set; } = new();
    public List<StudentRankDto> StudentRankings { get; set; } = new();
    public List<NotSubmittedDto> NotSubmitted { get; set; } = new();
    public SelectList ExamList { get; set; } = null!;
    public string ExamTitle { get; set; } = null!;
    public string SchoolName { get; set; } = null!;
    public string ClassName { get; set; } = null!;
    public string SubjectName { get; set; } = null!;
    public bool HasObjective { get; set; }
    public bool HasTheory { get; set; }
    public int ClassSize { get; set; }

    public RankingModel(ApplicationDbContext dbContext, ExamScoringService scoring)
    {
        _dbContext = dbContext;
        _scoring = scoring;
    }

    /// <summary>
    /// SupportsGet lets the id bind from the query string on a GET request; a null, zero or
    /// negative value shows only the dropdown.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public int? ExamId { get; set; }

    public async Task OnGetAsync()
    {
        Exams = await _dbContext.Exams.AsNoTracking().Include(e => e.Subject).Include(e => e.Class)
            .OrderByDescending(e => e.CreatedAt).ToListAsync();
        // The fourth argument preselects the current ExamId so the dropdown keeps the chosen exam
        // after reload.
        ExamList = new SelectList(Exams, "Id", "Title", ExamId);
        // Only the first school row is read; with no row the fallback name is shown.
        var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
        SchoolName = school?.SchoolName ?? "School Name";

        if (ExamId is > 0)
            await LoadRankings(ExamId.Value);
    }

    private async Task LoadRankings(int examId)
    {
        var exam = await _dbContext.Exams.AsNoTracking().Include(e => e.Subject).Include(e => e.Class)
            .FirstOrDefaultAsync(e => e.Id == examId);
        // An unknown id returns early, leaving both lists empty and the exam fields null.
        if (exam == null) return;
        ExamTitle = exam.Title;
        ClassName = exam.Class.ClassName;
        SubjectName = exam.Subject.SubjectName;

        var totals = await _scoring.GetTotalsAsync(exam);
        // These flags come from the exam's totals, not from any attempt, so they are the same for
        // every row.
        HasObjective = totals.ObjectiveCount > 0;
        HasTheory = totals.TheoryTotal > 0;

        // All attempts for this exam
        var attempts = await _dbContext.ExamAttempts.AsNoTracking().Include(a => a.Student)
            .Where(a => a.ExamId == examId)
            .ToListAsync();

        // Keep only each student's most recent attempt
        var latest = attempts.GroupBy(a => a.StudentId)
            .Select(g => g.OrderByDescending(a => a.Id).First())
            .ToList();

        // A student whose newest attempt is still in progress is left out even if an older attempt
        // finished, so that student lands in the non-submission list instead.
        var finished = latest.Where(a => a.Status != "InProgress").ToList();

        var ranked = finished
            .Select(a =>
            {
                // A count stored on the attempt wins over the exam's current objective count, so
                // older attempts keep the total they were scored against.
                var total = a.TotalQuestions ?? totals.ObjectiveCount;
                return new StudentRankDto
                {
                    RegistrationNumber = a.Student.RegistrationNumber,
                    FullName = a.Student.FullName,
                    ImagePath = a.Student.ImagePath,
                    Score = a.Score ?? 0,
                    TotalQuestions = total,
                    Percentage = ExamScoringService.Percent(a.Score, total),
                    TheoryScore = a.TheoryScore ?? 0,
                    TheoryTotal = a.TheoryTotal ?? totals.TheoryTotal,
                    TheoryPending = a.TheoryPending,
                    SubmitReason = a.SubmitReason
                };
            })
            .OrderByDescending(r => r.Percentage)
            .ThenByDescending(r => r.TheoryScore)
            .ThenBy(r => r.RegistrationNumber)
            .ToList();

        // Competition ranking: students with the same percentage and theory
        // score share a rank, e.g. 1, 2, 2, 4
        var pos = 0;
        var rank = 0;
        // Starting from null makes the first row always open a new rank, since null never equals a
        // real value.
        decimal? pctPrev = null;
        int? theoryPrev = null;
        foreach (var r in ranked)
        {
            pos++;
            // A new rank starts at the current position when either key changes. Percentages 80,
            // 70, 70, 60 with equal theory scores give positions 1 to 4 and ranks 1, 2, 2, 4.
            // Registration number only orders tied rows and never splits a rank.
            if (pctPrev != r.Percentage || theoryPrev != r.TheoryScore)
            {
                rank = pos;
                pctPrev = r.Percentage;
                theoryPrev = r.TheoryScore;
            }
            r.Rank = rank;
        }
        StudentRankings = ranked;

        // Students who finished, and students whose latest attempt is still open
        var finishedIds = finished.Select(a => a.StudentId).ToHashSet();
        // Taken from newest attempts only, so an older open attempt does not count once a newer
        // one exists.
        var openIds = latest.Where(a => a.Status == "InProgress").Select(a => a.StudentId).ToHashSet();

        // Non-submission list: every student in the class with no finished attempt
        var classStudents = await _dbContext.Students.AsNoTracking()
            .Where(s => s.ClassId == exam.ClassId)
            .OrderBy(s => s.RegistrationNumber)
            .ToListAsync();
        // Counts every student in the class, whatever their attempts.
        ClassSize = classStudents.Count;

        // Status tells an open newest attempt apart from no attempt at all.
        NotSubmitted = classStudents
            .Where(s => !finishedIds.Contains(s.Id))
            .Select(s => new NotSubmittedDto
            {
                RegistrationNumber = s.RegistrationNumber,
                FullName = s.FullName,
                ImagePath = s.ImagePath,
                Status = openIds.Contains(s.Id) ? "Still in progress" : "Did not take the exam"
            })
            .ToList();
    }

    /// <summary>
    /// Rank stays 0 until the ranking loop sets it after sorting.
    /// </summary>
    public class StudentRankDto
    {
        public int Rank { get; set; }
        public string RegistrationNumber { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string? ImagePath { get; set; }
        public int Score { get; set; }
        public int TotalQuestions { get; set; }
        public decimal Percentage { get; set; }
        public int TheoryScore { get; set; }
        public int TheoryTotal { get; set; }
        public int TheoryPending { get; set; }
        public string? SubmitReason { get; set; }
    }

    /// <summary>
    /// One row of the non-submission list, carrying a readable status label.
    /// </summary>
    public class NotSubmittedDto
    {
        public string RegistrationNumber { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string? ImagePath { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
