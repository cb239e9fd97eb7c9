/*
 * Razor page model for editing a subject whose stored name is the entered name, a space, and its
 * class name. The GET handler strips that suffix so the form shows only the entered part, and it
 * fills a class dropdown sorted by name. The POST handler validates the input, checks that the
 * chosen class exists, and then saves the name with the new class's name appended. ClassList is
 * not bound, so each path that shows the page again must rebuild it.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace CBT_Application.Pages.Subjects
{
    public class EditModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public EditModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public int Id { get; set; }

        [BindProperty]
        public string SubjectName { get; set; } = string.Empty;

        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public string Description { get; set; }

        public SelectList ClassList { get; set; }

        public string OriginalSubjectName { get; set; }

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            var subject = await _dbContext.Subjects.Include(s => s.Class).FirstOrDefaultAsync(s => s.Id == id);
            if (subject == null)
            {
                return NotFound();
            }

            Id = subject.Id;
            // The stored name ends with the class name, which saving adds again.
            var classSuffix = " " + subject.Class?.ClassName;
            // Example: stored "Maths JSS1" with class "JSS1" gives the suffix " JSS1", so the form
            // shows "Maths". If Class is null, the suffix is a single space.
            SubjectName = subject.SubjectName.EndsWith(classSuffix) ? subject.SubjectName[..^classSuffix.Length] : subject.SubjectName;
            ClassId = subject.ClassId;
            Description = subject.Description;
            // OriginalSubjectName keeps the full stored name for display. It is set only here and
            // is not posted back.
            OriginalSubjectName = subject.SubjectName;

            var classes = await _dbContext.Classes
                .OrderBy(c => c.ClassName)
                .ToListAsync();
            
            // The fourth argument preselects the subject's current class in the dropdown.
            ClassList = new SelectList(classes, "Id", "ClassName", subject.ClassId);

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // ClassId stays at the int default of 0 when no class was posted, so 0 is treated as
            // "no selection".
            if (ClassId == 0)
            {
                ModelState.AddModelError("ClassId", "Please select a valid class.");
            }

            if (string.IsNullOrWhiteSpace(SubjectName))
            {
                ModelState.AddModelError("SubjectName", "Subject name is required.");
            }

            // Without rebuilding the list, the dropdown would be null when the page is shown
            // again.
            if (!ModelState.IsValid)
            {
                var classes = await _dbContext.Classes
                    .OrderBy(c => c.ClassName)
                    .ToListAsync();
                ClassList = new SelectList(classes, "Id", "ClassName", ClassId);
                return Page();
            }

            // The row is found by the Id posted from the form, not by a route value.
            var subjectToUpdate = await _dbContext.Subjects
                .FirstOrDefaultAsync(s => s.Id == Id);
            
            if (subjectToUpdate == null)
            {
                return NotFound();
            }

            // Verify the class exists
            var selectedClass = await _dbContext.Classes
                .FirstOrDefaultAsync(c => c.Id == ClassId);
            
            if (selectedClass == null)
            {
                ModelState.AddModelError("ClassId", "Selected class does not exist.");
                var classes = await _dbContext.Classes
                    .OrderBy(c => c.ClassName)
                    .ToListAsync();
                ClassList = new SelectList(classes, "Id", "ClassName", ClassId);
                return Page();
            }

            // Example: "  Maths " with class "SS2" becomes "Maths SS2". Trimming keeps exactly one
            // space before the suffix, so the GET handler can strip it again.
            subjectToUpdate.SubjectName = SubjectName.Trim() + " " + selectedClass.ClassName;
            subjectToUpdate.ClassId = ClassId;
            subjectToUpdate.Description = Description;

            // All three field changes are saved in one call, on the entity already tracked by the
            // lookup above.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Subjects");
        }
    }
}
