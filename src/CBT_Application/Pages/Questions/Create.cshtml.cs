/*
 * Lets a user write a new objective or theory question for a subject and save it, with an optional
 * image file stored under wwwroot. A GET fills the class, subject and type dropdowns, loading
 * subjects only when a class id is passed in. A separate JSON handler returns one class's subjects
 * so the page can refresh that list. A POST runs every check first, then numbers the question
 * within its subject and type, builds the entity, writes any image to disk, saves the row and
 * redirects. Any failed check rebuilds the dropdowns and shows the page again with the posted
 * values.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Questions
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        [BindProperty]
        public string QuestionType { get; set; } = "Objective";

        [BindProperty]
        public string QuestionText { get; set; } = string.Empty;

        public CreateModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Zero means no class was chosen. The value only drives validation and the subject list;
        /// the question stores SubjectId, not a class.
        /// </summary>
        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public int SubjectId { get; set; }

        [BindProperty]
        public string? OptionA { get; set; }
        [BindProperty]
        public string? OptionB { get; set; }
        [BindProperty]
        public string? OptionC { get; set; }
        [BindProperty]
        public string? OptionD { get; set; }

        [BindProperty]
        public string? CorrectAnswer { get; set; }

        [BindProperty]
        public IFormFile? ImageFile { get; set; }

        /// <summary>
        /// These lists are not bound, so each request that renders the page must assign them again,
        /// through OnGetAsync or PopulateDropdownsAsync.
        /// </summary>
        public SelectList ClassList { get; set; } = null!;
        public SelectList SubjectList { get; set; } = null!;
        public SelectList TypeList { get; set; } = null!;

        [BindProperty]
        public int? GroupId { get; set; }

        /// <summary>
        /// When true, an objective question needs no options or correct answer, and those fields
        /// are stored as null.
        /// </summary>
        [BindProperty]
        public bool IsReference { get; set; }

        [BindProperty]
        public int MaxScore { get; set; }

        [BindProperty]
        public string? ModelAnswer { get; set; }

        [BindProperty]
        public string? Keywords { get; set; }

        /// <summary>
        /// Only a positive classId preselects a class and loads its subjects. For example,
        /// classId=3 lists class 3's subjects by name, while null or 0 leaves the subject list
        /// empty.
        /// </summary>
        public async Task OnGetAsync(int? classId)
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName");

            if (classId.HasValue && classId.Value > 0)
            {
                ClassId = classId.Value;
                var subjects = await _dbContext.Subjects
                    .Where(s => s.ClassId == classId.Value)
                    .OrderBy(s => s.SubjectName)
                    .ToListAsync();
                SubjectList = new SelectList(subjects, "Id", "SubjectName");
            }
            else
            {
                SubjectList = new SelectList(Enumerable.Empty<Subject>(), "Id", "SubjectName");
            }

            TypeList = new SelectList(new[]
            {
                new { Value = "Objective", Text = "Objective" },
                new { Value = "Theory", Text = "Theory" }
            }, "Value", "Text");
        }

        /// <summary>
        /// Razor Pages maps this to handler=Subjects. It returns [{id, name}] ordered by name, or
        /// an empty array for an unknown class or one with no subjects.
        /// </summary>
        public async Task<JsonResult> OnGetSubjects(int classId)
        {
            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .Select(s => new { id = s.Id, name = s.SubjectName })
                .ToListAsync();

            return new JsonResult(subjects);
        }

        /// <summary>
        /// Each check adds an error instead of returning, so every problem is reported together.
        /// The image extension is checked later, after the entity is built.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            if (ClassId == 0)
            {
                ModelState.AddModelError("ClassId", "Please select a class.");
            }
            if (SubjectId == 0)
            {
                ModelState.AddModelError("SubjectId", "Please select a subject.");
            }

            if (string.IsNullOrWhiteSpace(QuestionText)) ModelState.AddModelError("QuestionText", "Question text is required.");
            
            if (QuestionType == "Objective" && !IsReference)
            {
                if (string.IsNullOrWhiteSpace(OptionA) || string.IsNullOrWhiteSpace(OptionB) ||
                    string.IsNullOrWhiteSpace(OptionC) || string.IsNullOrWhiteSpace(OptionD))
                {
                    // The empty key makes this a model-level error rather than one tied to a
                    // single field.
                    ModelState.AddModelError("", "All options are required for objective questions.");
                }
                if (string.IsNullOrWhiteSpace(CorrectAnswer)) ModelState.AddModelError("CorrectAnswer", "Please select the correct answer.");
            }

            if (!ModelState.IsValid)
            {
                await PopulateDropdownsAsync();
                return Page();
            }

            // Numbering is kept separately for each subject and type, so objective and theory
            // questions in the same subject each start at 1.
            var nextNumber = await GetNextQuestionNumberAsync(SubjectId, QuestionType);

            // Options and the correct answer are kept only for non-reference objective questions.
            // In every other case they are forced to null, even if values were posted.
            var question = new Question
            {
                SubjectId = SubjectId,
                QuestionType = QuestionType,
                QuestionText = QuestionText,
                OptionA = !IsReference && QuestionType == "Objective" ? OptionA : null,
                OptionB = !IsReference && QuestionType == "Objective" ? OptionB : null,
                OptionC = !IsReference && QuestionType == "Objective" ? OptionC : null,
                OptionD = !IsReference && QuestionType == "Objective" ? OptionD : null,
                CorrectAnswer = !IsReference && QuestionType == "Objective" ? CorrectAnswer : null,
                QuestionNumber = nextNumber,
                GroupId = GroupId,
                IsReference = IsReference,
                MaxScore = MaxScore,
                ModelAnswer = ModelAnswer,
                Keywords = Keywords,
                CreatedAt = DateTime.UtcNow
            };

            // Handle image upload
            if (ImageFile != null && ImageFile.Length > 0)
            {
                var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif" };
                var extension = Path.GetExtension(ImageFile.FileName).ToLower();

                if (!allowedExtensions.Contains(extension))
                {
                    ModelState.AddModelError("ImageFile", "Only JPG, PNG, and GIF images are allowed.");
                    // Nothing has been added to the context yet, so returning here stores no row.
                    await PopulateDropdownsAsync();
                    return Page();
                }

                var uploadsDir = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "uploads", "questions");
                if (!Directory.Exists(uploadsDir))
                {
                    Directory.CreateDirectory(uploadsDir);
                }

                // The stored name is "Q_" plus the current UTC ticks plus the lowercased
                // extension, for example Q_<ticks>.png. The uploaded file's own name is not used.
                var fileName = $"Q_{DateTime.UtcNow.Ticks}{extension}";
                var filePath = Path.Combine(uploadsDir, fileName);

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await ImageFile.CopyToAsync(stream);
                }

                // This web path has a leading slash; Delete and Edit strip it before joining the
                // path with wwwroot.
                question.ImagePath = "/uploads/questions/" + fileName;
            }

            _dbContext.Questions.Add(question);
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Questions");
        }

        /// <summary>
        /// Returns one more than the highest number for the subject and type; for example, existing
        /// numbers 1, 2 and 5 give 6. The int? cast makes MaxAsync return null on no rows, so the
        /// first question gets 1.
        /// </summary>
        private async Task<int> GetNextQuestionNumberAsync(int subjectId, string type)
        {
            var maxNumber = await _dbContext.Questions
                .Where(q => q.SubjectId == subjectId && q.QuestionType == type)
                .MaxAsync(q => (int?)q.QuestionNumber) ?? 0;
            
            return maxNumber + 1;
        }

        /// <summary>
        /// Preselects the posted ClassId, SubjectId and QuestionType. Subjects are filtered by the
        /// posted ClassId so the list matches the chosen class.
        /// </summary>
        private async Task PopulateDropdownsAsync()
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == ClassId)
                .OrderBy(s => s.SubjectName)
                .ToListAsync();
            SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);

            TypeList = new SelectList(new[]
            {
                new { Value = "Objective", Text = "Objective" },
                new { Value = "Theory", Text = "Theory" }
            }, "Value", "Text", QuestionType);
        }
    }
}
