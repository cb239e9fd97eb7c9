/*
 * Lets an Admin-role user pick an exam and start a results upload for it through
 * ResultUploadService. GET fills the exam dropdown. POST checks the bound selection, calls the
 * service, and keeps its success flag and message for the page to show.
 */
using CBT_Application.Data;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Admin;

[Authorize(Roles = "Admin")]
public class UploadResultsModel : PageModel
{
    private readonly ApplicationDbContext _dbContext;
    private readonly ResultUploadService _uploadService;

    public UploadResultsModel(ApplicationDbContext dbContext, ResultUploadService uploadService)
    {
        _dbContext = dbContext;
        _uploadService = uploadService;
    }

    [BindProperty]
    public int SelectedExamId { get; set; }

    public SelectList? ExamList { get; set; }
    public string? Message { get; set; }
    public bool IsSuccess { get; set; }

    public async Task OnGetAsync()
    {
        await LoadExamList();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // SelectedExamId stays 0 when no exam was posted, so this rejects the request before the
        // service is called.
        if (SelectedExamId <= 0)
        {
            Message = "Please select an exam.";
            IsSuccess = false;
            await LoadExamList();
            return Page();
        }

        var (success, message) = await _uploadService.UploadResultsAsync(SelectedExamId);
        Message = message;
        IsSuccess = success;

        // ExamList is not bound from the form, so it is rebuilt on every post.
        await LoadExamList();
        return Page();
    }

    private async Task LoadExamList()
    {
        // Newest exams come first, and only Id and Title are queried.
        var exams = await _dbContext.Exams
            .OrderByDescending(e => e.CreatedAt)
            .Select(e => new { e.Id, e.Title })
            .ToListAsync();

        ExamList = new SelectList(exams, "Id", "Title");
    }
}
