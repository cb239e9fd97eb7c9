/*
 * Lists questions a page at a time, filtered by subject and question type, and lets a user delete
 * every question of one subject. GET binds CurrentPage, SubjectFilter and TypeFilter from the
 * query string, counts the filtered rows, clamps the page, loads that page and builds the subject
 * dropdown. The delete handler removes linked student answers and the questions in one save. It
 * then redirects back with a TempData message and keeps the subject filter.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    public class QuestionsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<Question> Questions { get; set; } = new();

        // Pagination properties
        [BindProperty(SupportsGet = true)]
        public int CurrentPage { get; set; } = 1;
        public int PageSize { get; set; } = 15; // questions per page

        public QuestionsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        // Filters
        public SelectList SubjectList { get; set; }
        [BindProperty(SupportsGet = true)]
        public int? SubjectFilter { get; set; }

        [BindProperty(SupportsGet = true)]
        public string TypeFilter { get; set; }

        public int TotalPages { get; set; }
        public int TotalCount { get; set; }

        public async Task OnGetAsync()
        {
            var query = _dbContext.Questions
                .Include(q => q.Subject)
                    .ThenInclude(s => s.Class)
                .AsNoTracking()
                .AsQueryable();

            // A null or non-positive SubjectFilter leaves subjects unfiltered, so 0 can stand for
            // all subjects.
            if (SubjectFilter.HasValue)
            {
                if (SubjectFilter.Value > 0)
                {
                    query = query.Where(q => q.SubjectId == SubjectFilter.Value);
                }
            }


            if (!string.IsNullOrEmpty(TypeFilter))
            {
                query = query.Where(q => q.QuestionType == TypeFilter);
            }

            // Calculate pagination totals
            TotalCount = await query.CountAsync();
            // Example: 31 matching questions at 15 per page give ceiling(2.07) = 3 pages, and 0
            // matches give 0 pages.
            TotalPages = (int)Math.Ceiling(TotalCount / (double)PageSize);

            // Ensure CurrentPage is valid
            if (CurrentPage < 1)
                CurrentPage = 1;
            // A page past the end is pulled back to the last one: page 5 of 3 becomes 3, which
            // skips 30 rows and shows the final question. With no matches TotalPages is 0, so the
            // clamp is skipped and page 1 returns an empty list.
            if (CurrentPage > TotalPages && TotalPages > 0)
                CurrentPage = TotalPages;

            // Fetch paginated data
            Questions = await query
                .OrderBy(q => q.Subject.SubjectName)
                .ThenBy(q => q.Id)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // Dropdown lists
            var subjects = await _dbContext.Subjects
                .Include(s => s.Class)
                .AsNoTracking()
                .OrderBy(s => s.Class.ClassName)
                .ThenBy(s => s.SubjectName)
                .ToListAsync();

            // SubjectFilter is passed as the selected value so the dropdown keeps the current
            // filter; a subject without a class shows only its name.
            SubjectList = new SelectList(
                subjects.Select(s => new
                {
                    s.Id,
                    DisplayName = s.Class != null ? $"{s.SubjectName} ({s.Class.ClassName})" : s.SubjectName
                }).ToList(),
                "Id",
                "DisplayName",
                SubjectFilter);
        }

        /// <summary>
        /// A subjectId of 0 or below means no subject was chosen. Every outcome redirects, so
        /// TempData carries the message across to the next GET.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteAllForSubjectAsync(int subjectId)
        {
            if (subjectId <= 0)
            {
                TempData["Message"] = "Please select a subject first.";
                TempData["MessageType"] = "warning";
                return RedirectToPage();
            }

            var questionIds = await _dbContext.Questions
                .Where(q => q.SubjectId == subjectId)
                .Select(q => q.Id)
                .ToListAsync();

            if (!questionIds.Any())
            {
                TempData["Message"] = "This subject has no questions to delete.";
                TempData["MessageType"] = "info";
                return RedirectToPage(new { SubjectFilter = subjectId });
            }

            // Answers that reference these questions are removed in the same save as the
            // questions, so no stored answer is left pointing at a deleted question.
            var linkedAnswers = await _dbContext.StudentAnswers
                .Where(a => questionIds.Contains(a.QuestionId))
                .ToListAsync();

            if (linkedAnswers.Any())
            {
                _dbContext.StudentAnswers.RemoveRange(linkedAnswers);
            }

            var questions = await _dbContext.Questions
                .Where(q => questionIds.Contains(q.Id))
                .ToListAsync();

            _dbContext.Questions.RemoveRange(questions);
            await _dbContext.SaveChangesAsync();

            TempData["Message"] = $"{questions.Count} question(s) deleted from the selected subject.";
            TempData["MessageType"] = "success";
            return RedirectToPage(new { SubjectFilter = subjectId });
        }
    }
}
