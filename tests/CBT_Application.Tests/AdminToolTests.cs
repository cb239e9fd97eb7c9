/*
 * Runs the admin tools end to end through an admin HttpClient on a licensed, seeded TestApp: AI
 * marking of theory answers, database backup and restore, and uploading results to a portal.
 * StartAsync gives each test its app, a signed-in admin client and the seed. It licenses first,
 * since BuildTests shows pages are refused until a school is active. Portal takes the results
 * portal's place at the HttpClient level, so each upload is caught in memory and answered with a
 * chosen status, with no network call.
 */
using System.Net;
using System.Text.Json;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CBT_Application.Tests;

public class AdminToolTests
{
    /// <summary>
    /// Takes an app that is already built (as WithPortal builds one), so a test can swap in
    /// services before licensing; otherwise a default TestApp is made.
    /// </summary>
    private static async Task<(TestApp App, HttpClient Admin, Seed Seed)> StartAsync(TestApp? app = null)
    {
        app ??= new TestApp();
        await app.LicenseAsync();
        return (app, await app.AdminAsync(), await app.SeedAsync());
    }

    /// <summary>
    /// SingleAsync expects exactly one answer with text per attempt, the theory answer, and throws
    /// if there are none or several; AsNoTracking reads the row fresh after the handlers have
    /// updated it.
    /// </summary>
    private static Task<StudentAnswer> TheoryAnswer(TestApp app, int attemptId) =>
        app.Db(db => db.StudentAnswers.AsNoTracking().SingleAsync(a => a.AttemptId == attemptId && a.AnswerText != null));

    [Fact]
    public async Task Ai_marking_scores_finished_theory_answers_by_keywords_or_model_answer_within_the_filters()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        // Three attempts on the same exam, by students 0, 1 and 2: one finished, one still in
        // progress, and one whose theory answer is then approved with a final score of 1. Only the
        // first may be marked.
        var byKeywords = await app.AttemptAsync(seed, 0, "Completed", "B", "C", "Plants need LIGHT and make glucose.");
        var live = await app.AttemptAsync(seed, 1, "InProgress", "B", "C", "light");
        var approved = await app.AttemptAsync(seed, 2, "Completed", "B", "C", "light chlorophyll");
        await app.Db(db => db.StudentAnswers.Where(a => a.AttemptId == approved && a.AnswerText != null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.AiApproved, true).SetProperty(a => a.FinalScore, 1)));

        // With neither filter the handler refuses to run. A class id one past the seeded class
        // matches no answers, so nothing is processed. With both filters only the finished,
        // unapproved answer counts.
        Assert.Contains("Please select at least a class or a subject.", await (await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", "0"), ("SubjectId", "0"))).TextAsync());
        Assert.Contains("0 answers processed", await (await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", (seed.ClassId + 1).ToString()), ("SubjectId", "0"))).TextAsync());
        Assert.Contains("AI marking complete. 1 answers processed.", await (await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", seed.ClassId.ToString()), ("SubjectId", seed.SubjectId.ToString()))).TextAsync());

        // Keyword matching ignores case: LIGHT and glucose are found, chlorophyll and oxygen
        // missed, so 2 of 4 keywords on a 4-mark question suggests 2. AiApproved stays false
        // because a suggestion still needs approval.
        var marked = await TheoryAnswer(app, byKeywords);
        Assert.Equal((true, false, 2), (marked.AiMarked, marked.AiApproved, marked.AiSuggestedScore));
        Assert.Equal("Found: light, glucose. Missed: chlorophyll, oxygen.", marked.AiFeedback);
        Assert.False((await TheoryAnswer(app, live)).AiMarked);
        // The approved answer is left alone: no suggestion is written and its final score stays 1.
        Assert.Equal(((int?)null, 1), ((await TheoryAnswer(app, approved)).AiSuggestedScore, (await TheoryAnswer(app, approved)).FinalScore!.Value));

        // A second run over the same class finds nothing new, because the marked answer is not
        // marked again and the other two are still excluded.
        Assert.Contains("0 answers processed", await (await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", seed.ClassId.ToString()), ("SubjectId", "0"))).TextAsync());
    }

    [Fact]
    public async Task Ai_marking_falls_back_on_the_model_answer_and_names_a_question_with_neither()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var first = await app.AttemptAsync(seed, 0, "Completed", "B", "C", "Water evaporates from leaves");
        // Removing every question's keywords and setting a model answer makes the marker fall back
        // on word overlap with that answer.
        await app.Db(db => db.Questions.Where(q => q.Keywords != null).ExecuteUpdateAsync(s => s
            .SetProperty(q => q.Keywords, (string?)null).SetProperty(q => q.ModelAnswer, "Water evaporates through stomata")));

        await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", "0"), ("SubjectId", seed.SubjectId.ToString()));
        Assert.Equal(2, (await TheoryAnswer(app, first)).AiSuggestedScore);   // 2 of the model answer's 4 words, of 4 marks

        // A second finished attempt, then the model answer removed too, leaves the theory question
        // with nothing to mark by. The page names the question, and the count of marked answers
        // stays at the single one from the first run.
        await app.AttemptAsync(seed, 1, "Completed", "B", "C", "anything");
        await app.Db(db => db.Questions.Where(q => q.ModelAnswer != null).ExecuteUpdateAsync(s => s.SetProperty(q => q.ModelAnswer, (string?)null)));
        var html = await (await admin.FormAsync("/Admin/AiMarking?handler=Mark", ("ClassId", seed.ClassId.ToString()), ("SubjectId", "0"))).TextAsync();
        Assert.Contains("Question 1 has neither keywords nor a model answer; its answers were not marked.", html);
        Assert.Equal(1, await app.Db(db => db.StudentAnswers.CountAsync(a => a.AiMarked)));
    }

    [Fact]
    public async Task A_backup_brings_the_data_back_when_restored_and_is_deleted_by_name_only()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;

        // The file name is read back from the success message. The exam title is then changed so
        // that the restore has something to undo.
        var created = await (await admin.FormAsync("/Admin/BackupRestore?handler=CreateBackup")).TextAsync();
        var fileName = System.Text.RegularExpressions.Regex.Match(created, "Backup created: (\\S+\\.db)").Groups[1].Value;
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.Title, "Changed after the backup")));

        Assert.Contains("Database restored from", await (await admin.FormAsync("/Admin/BackupRestore?handler=Restore", ("fileName", fileName))).TextAsync());
        Assert.Equal("Maths test", await app.Db(db => db.Exams.Select(e => e.Title).SingleAsync()));

        // A name with a path part that reaches outside the Backups folder is answered as not found
        // rather than restored.
        Assert.Contains("Backup file not found.", await (await admin.FormAsync("/Admin/BackupRestore?handler=Restore", ("fileName", "../cbt.db"))).TextAsync());
        // Deleting takes the bare file name and empties the Backups folder; a second delete of the
        // same name reports it missing.
        Assert.Contains($"Backup {fileName} deleted.", await (await admin.FormAsync("/Admin/BackupRestore?handler=DeleteBackup", ("fileName", fileName))).TextAsync());
        Assert.Empty(Directory.GetFiles(Path.Combine(app.Folder, "Backups")));
        Assert.Contains("Backup file not found.", await (await admin.FormAsync("/Admin/BackupRestore?handler=DeleteBackup", ("fileName", fileName))).TextAsync());
    }

    /// <summary>
    /// Message handler that plays the portal's side: it records the last request and its JSON body,
    /// and answers every call with the status given to the constructor.
    /// </summary>
    private sealed class Portal(HttpStatusCode status) : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public JsonElement Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // Content! assumes every upload carries a body; the parsed root element is kept for
            // the assertions.
            Body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement;
            return new HttpResponseMessage(status);
        }
    }

    /// <summary>
    /// Sets the portal handler as the primary handler of the default unnamed HttpClient, so clients
    /// the app gets from the factory without a name send through it.
    /// </summary>
    private static TestApp WithPortal(Portal portal) =>
        new(services => services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => portal));

    [Fact]
    public async Task Results_are_recalculated_then_posted_with_the_key_from_the_saved_portal_settings()
    {
        var portal = new Portal(HttpStatusCode.OK);
        var (app, admin, seed) = await StartAsync(WithPortal(portal));
        using var _ = app;
        // Student 0 finishes with both objective answers right and no theory answer. Student 1 is
        // still in progress and must not be uploaded.
        var attemptId = await app.AttemptAsync(seed, 0, "Completed", "B", "C", reason: "Manual");
        await app.AttemptAsync(seed, 1, "InProgress", "B", "C");
        var upload = () => admin.FormAsync("/Admin/UploadResults", ("SelectedExamId", seed.ExamId.ToString()));

        // Until portal settings are saved, the upload stops with a prompt and nothing is sent.
        Assert.Contains("Set the portal URL and API key on the Portal Settings page first.", await (await upload()).TextAsync());

        Assert.Contains("Portal settings saved successfully!", await (await admin.FormAsync("/Admin/PortalSettings", ("PortalUrl", "http://portal.test/"), ("ApiKey", "k-123"))).TextAsync());
        Assert.Contains("value=\"k-123\"", await admin.HtmlAsync("/Admin/PortalSettings"));
        // Only the completed attempt is sent, hence one result.
        Assert.Contains("1 result(s) uploaded to the portal.", await (await upload()).TextAsync());

        // The saved URL ends in a slash, and appending api/results does not double it.
        Assert.Equal("http://portal.test/api/results", portal.Request!.RequestUri!.ToString());
        Assert.Equal("k-123", portal.Request.Headers.GetValues("X-Api-Key").Single());
        Assert.Equal(("Maths test", "Maths JSS1", "JSS1"), (portal.Body.GetProperty("examTitle").GetString(), portal.Body.GetProperty("subject").GetString(), portal.Body.GetProperty("className").GetString()));
        var result = portal.Body.GetProperty("results").EnumerateArray().Single();
        // The registration number is the first seeded one, with the current two-digit year. The
        // scores are objective 2 of 2 and theory total 4, with none pending because no theory
        // answer was given. The reason is the one recorded at submit.
        Assert.Equal(($"GVC{DateTime.UtcNow:yy}001", "Student No1", 2, 2, 4, 0, "Manual"), (result.GetProperty("registrationNumber").GetString(), result.GetProperty("fullName").GetString(),
            result.GetProperty("objectiveScore").GetInt32(), result.GetProperty("objectiveTotal").GetInt32(), result.GetProperty("theoryTotal").GetInt32(),
            result.GetProperty("theoryPending").GetInt32(), result.GetProperty("submitReason").GetString()));
        // The score in the database matches the one that was posted.
        Assert.Equal(2, await app.Db(db => db.ExamAttempts.Where(a => a.Id == attemptId).Select(a => a.Score).SingleAsync()));
    }

    [Fact]
    public async Task A_portal_that_refuses_the_key_fails_the_upload()
    {
        var (app, admin, seed) = await StartAsync(WithPortal(new Portal(HttpStatusCode.Unauthorized)));
        using var _ = app;
        // The portal settings are written straight into the school row, not through the settings
        // page: a URL with no trailing slash and a key the handler answers with 401.
        await app.Db(db => db.Schools.ExecuteUpdateAsync(s => s.SetProperty(x => x.PortalUrl, "http://portal.test").SetProperty(x => x.ApiKey, "wrong")));

        var html = await (await admin.FormAsync("/Admin/UploadResults", ("SelectedExamId", seed.ExamId.ToString()))).TextAsync();

        // A status that is not a success becomes an error paragraph naming the code and its reason
        // phrase.
        Assert.Contains("<p class=\"error\">The portal refused the upload: 401 Unauthorized.", html);
    }
}
