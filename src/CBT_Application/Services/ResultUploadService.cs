/*
 * UploadResultsAsync needs the first School row to have both a portal URL and an API key. It loads
 * the exam, recalculates its scores through ExamScoringService and collects every completed
 * attempt, ordered by registration number. The exam's title, subject and class go with the results
 * as JSON to the portal's /api/results, with the key in an X-Api-Key header. Every outcome comes
 * back as a success flag and a message, including a refusal or a failed request.
 */
using System.Net.Http.Json;
using CBT_Application.Data;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Services
{
    /// <summary>Sends an exam's finished results to the school's results portal.</summary>
    public class ResultUploadService
    {
        private readonly ApplicationDbContext _dbContext;
        private readonly ExamScoringService _scoring;
        private readonly IHttpClientFactory _httpClientFactory;

        public ResultUploadService(ApplicationDbContext dbContext, ExamScoringService scoring, IHttpClientFactory httpClientFactory)
        {
            _dbContext = dbContext;
            _scoring = scoring;
            _httpClientFactory = httpClientFactory;
        }

        public async Task<(bool success, string message)> UploadResultsAsync(int examId)
        {
            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            // Only the first school row is read; past this check, PortalUrl and ApiKey are known
            // to be non-blank.
            if (string.IsNullOrWhiteSpace(school?.PortalUrl) || string.IsNullOrWhiteSpace(school.ApiKey))
                return (false, "Set the portal URL and API key on the Portal Settings page first.");

            var exam = await _dbContext.Exams.AsNoTracking()
                .Include(e => e.Subject)
                .Include(e => e.Class)
                .FirstOrDefaultAsync(e => e.Id == examId);
            if (exam == null) return (false, "Exam not found.");

            // Recalculation runs before the results are read, so the rows below carry what it
            // wrote; attempts still in progress are left out.
            await _scoring.RecalculateExamAsync(examId);

            var results = await _dbContext.ExamAttempts.AsNoTracking()
                .Where(a => a.ExamId == examId && a.Status == "Completed")
                .OrderBy(a => a.Student.RegistrationNumber)
                .Select(a => new
                {
                    registrationNumber = a.Student.RegistrationNumber,
                    fullName = a.Student.FirstName + " " + a.Student.LastName,
                    objectiveScore = a.Score,
                    objectiveTotal = a.TotalQuestions,
                    theoryScore = a.TheoryScore,
                    theoryTotal = a.TheoryTotal,
                    theoryPending = a.TheoryPending,
                    submitReason = a.SubmitReason
                })
                .ToListAsync();

            var payload = new
            {
                examTitle = exam.Title,
                subject = exam.Subject.SubjectName,
                className = exam.Class.ClassName,
                results
            };

            try
            {
                // A trailing slash on the URL is dropped, so a URL written with or without one
                // reaches the same endpoint.
                using var request = new HttpRequestMessage(HttpMethod.Post, school.PortalUrl.TrimEnd('/') + "/api/results")
                {
                    Content = JsonContent.Create(payload)
                };
                request.Headers.Add("X-Api-Key", school.ApiKey);

                using var response = await _httpClientFactory.CreateClient().SendAsync(request);
                if (!response.IsSuccessStatusCode)
                    return (false, $"The portal refused the upload: {(int)response.StatusCode} {response.ReasonPhrase}.");

                // The count is the number of completed attempts sent; an exam with none still
                // posts an empty list.
                return (true, $"{results.Count} result(s) uploaded to the portal.");
            }
            catch (Exception ex)
            {
                // Network failures and timeouts end up here; a non-success status is handled
                // above.
                return (false, "The portal could not be reached: " + ex.Message);
            }
        }
    }
}
