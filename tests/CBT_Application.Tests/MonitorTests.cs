/*
 * Drives the admin live-monitor page over HTTP and checks what it returns. The PollData board is
 * read as JSON, the EndAttempt, ResetAttempt, ContinueAttempt and BulkAction handlers are posted
 * as forms, Details is read as JSON and Export as CSV. Each test builds its own licensed TestApp
 * with a signed-in admin client and seeded students. It then plants attempts, violations or flag
 * changes straight into the database, calls the page, and re-reads rows through Attempt to see
 * what the handler stored.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Tests;

public class MonitorTests
{
    /// <summary>
    /// The caller owns the returned TestApp and disposes it through `using var _`. Three students
    /// are enough for the action tests; the board test asks for 22.
    /// </summary>
    private static async Task<(TestApp App, HttpClient Admin, Seed Seed)> StartAsync(int students = 3)
    {
        var app = new TestApp();
        await app.LicenseAsync();
        return (app, await app.AdminAsync(), await app.SeedAsync(students));
    }

    /// <summary>
    /// The handler is chosen by the query string and the fields go in the form body. The reply body
    /// is parsed as JSON whatever its status code, so every handler used here must answer with
    /// JSON.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient admin, string handler, params (string, string)[] fields) =>
        await (await admin.FormAsync($"/LiveMonitor?handler={handler}", fields)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// GetProperty throws if the reply has no message, so a test using this fails rather than
    /// comparing against null.
    /// </summary>
    private static string Message(JsonElement answer) => answer.GetProperty("message").GetString()!;

    /// <summary>
    /// Reads through a new Db call with AsNoTracking, so it sees the row as the handler saved it.
    /// SingleAsync throws if the id is gone.
    /// </summary>
    private static Task<ExamAttempt> Attempt(TestApp app, int id) => app.Db(db => db.ExamAttempts.AsNoTracking().SingleAsync(a => a.Id == id));

    [Fact]
    public async Task The_board_shows_every_class_student_with_live_scores_and_filters_and_pages()
    {
        // With 22 students the board needs two pages of 20 rows, as the assertion further down
        // checks.
        var (app, admin, seed) = await StartAsync(students: 22);
        using var _ = app;
        // Answers B and A: B is correct and A is not, because EndAttempt grades B and C as 2 / 2.
        // So this live attempt scores 1 with 2 answered.
        await app.AttemptAsync(seed, 0, "InProgress", "B", "A");
        await app.AttemptAsync(seed, 1, "Completed", "B", "C", "light", reason: "Manual");

        var board = await admin.GetFromJsonAsync<JsonElement>($"/LiveMonitor?handler=PollData&examId={seed.ExamId}");
        var summary = board.GetProperty("summary");
        // 22 students = 20 not started + 1 in progress + 1 completed.
        Assert.Equal((22, 20, 1, 1), (summary.GetProperty("total").GetInt32(), summary.GetProperty("notStarted").GetInt32(),
            summary.GetProperty("inProgress").GetInt32(), summary.GetProperty("completed").GetInt32()));
        // The in-progress student is expected in the first row, ahead of the completed and
        // not-started ones.
        var live = board.GetProperty("rows")[0];
        Assert.Equal(("InProgress", 1, true, 2), (live.GetProperty("status").GetString(), live.GetProperty("score").GetInt32(),
            live.GetProperty("scoreIsLive").GetBoolean(), live.GetProperty("answeredCount").GetInt32()));
        Assert.Equal((20, 2), (board.GetProperty("rows").GetArrayLength(), board.GetProperty("totalPages").GetInt32()));

        // With the NotStarted filter, 20 rows fit on one 20-row page. So the requested page 2
        // comes back as currentPage 1, and that page's first row is a not-started student.
        var second = await admin.GetFromJsonAsync<JsonElement>($"/LiveMonitor?handler=PollData&examId={seed.ExamId}&currentPage=2&statusFilter=NotStarted");
        Assert.Equal(("NotStarted", 1), (second.GetProperty("rows")[0].GetProperty("status").GetString(), second.GetProperty("currentPage").GetInt32()));
        // The match is on part of the name and ignores case, since lower-case "no2" finds these
        // four.
        var search = await admin.GetFromJsonAsync<JsonElement>($"/LiveMonitor?handler=PollData&examId={seed.ExamId}&searchTerm=no2");
        Assert.Equal(4, search.GetProperty("rows").GetArrayLength());   // No2, No20, No21, No22
        // GetFromJsonAsync throws on an error status. So an unknown exam must still come back as a
        // normal JSON reply with success false.
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/LiveMonitor?handler=PollData&examId=999")).GetProperty("success").GetBoolean());
        Assert.Contains("Maths test (JSS1)", await admin.HtmlAsync("/LiveMonitor"));
    }

    [Fact]
    public async Task Ending_an_attempt_grades_it_once()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var id = await app.AttemptAsync(seed, 0, "InProgress", "B", "C");

        // The first post grades the attempt. The second is refused because the attempt is no
        // longer in progress, so grading cannot run twice.
        Assert.Equal("Submitted. Objective score 2 / 2.", Message(await Post(admin, "EndAttempt", ("attemptId", id.ToString()))));
        Assert.Equal("That attempt was already finished.", Message(await Post(admin, "EndAttempt", ("attemptId", id.ToString()))));
        Assert.Equal("AdminTerminated", (await Attempt(app, id)).SubmitReason);
    }

    [Fact]
    public async Task Resetting_refuses_a_live_attempt_or_a_stopped_exam_and_otherwise_starts_again()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var live = await app.AttemptAsync(seed, 0, "InProgress", "B", "C");
        var done = await app.AttemptAsync(seed, 1, "Completed", "B", "C", reason: "Violations");
        await app.Db(db =>
        {
            // Three violations are recorded on the finished attempt so the reset's violation
            // baseline can be checked.
            db.Violations.AddRange(Enumerable.Range(0, 3).Select(_ => new Violation { AttemptId = done, ViolationType = "TabSwitch" }));
            return db.SaveChangesAsync();
        });

        // An attempt still in progress cannot be reset until it is ended.
        Assert.Equal("Terminate the attempt first, then reset it.", Message(await Post(admin, "ResetAttempt", ("attemptId", live.ToString()))));
        // Stops every exam; only the seeded one exists. This shows that a reset also needs the
        // exam to be running.
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, false)));
        Assert.StartsWith("Start the exam on the Exams page first", Message(await Post(admin, "ResetAttempt", ("attemptId", done.ToString()))));
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, true)));

        Assert.True((await Post(admin, "ResetAttempt", ("attemptId", done.ToString()))).GetProperty("success").GetBoolean());
        var reset = await Attempt(app, done);
        // After the reset the attempt is live again with no reason or score. Its baseline equals
        // the 3 violations already logged, so those no longer count toward an automatic submit.
        Assert.Equal(("InProgress", (string?)null, (int?)null, 3), (reset.Status, reset.SubmitReason, reset.Score, reset.ViolationBaseline));
        // Only the reset attempt loses its saved answers; the live attempt's answers stay, as the
        // next line checks.
        Assert.False(await app.Db(db => db.StudentAnswers.AnyAsync(a => a.AttemptId == done)));
        Assert.True(await app.Db(db => db.StudentAnswers.AnyAsync(a => a.AttemptId == live)));
    }

    [Fact]
    public async Task Continuing_gives_back_the_time_left_plus_extra_minutes_and_refuses_when_none_is_left()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var start = DateTime.UtcNow.AddHours(-2);
        var ended = await app.AttemptAsync(seed, 0, "Completed", "B", null, start: start);          // ended after 10 of 30 minutes
        // Started 30 minutes before the other attempt and, after the update below, ended exactly
        // at that other start. It has used the whole 30-minute duration.
        var spent = await app.AttemptAsync(seed, 1, "Completed", "B", null, start: start.AddMinutes(-30));
        await app.Db(db => db.ExamAttempts.Where(a => a.Id == spent).ExecuteUpdateAsync(s => s.SetProperty(a => a.EndTime, start)));

        // 30 minutes minus the 10 used leaves 20, plus 5 extra makes 25 min 0 s.
        Assert.Equal("Continued with 25 min 0 s left.", Message(await Post(admin, "ContinueAttempt", ("attemptId", ended.ToString()), ("extraMinutes", "5"))));
        var continued = await Attempt(app, ended);
        Assert.Equal("InProgress", continued.Status);
        // The start time is moved so that StartTime + 30 minutes lands 25 minutes from now, which
        // puts it about 5 minutes in the past. Five seconds of tolerance covers the request time.
        Assert.Equal(DateTime.UtcNow.AddMinutes(25), continued.StartTime!.Value.AddMinutes(30), TimeSpan.FromSeconds(5));

        // No time is left and no extra minutes are given, so the attempt stays finished.
        Assert.Equal("This student has no time left. Give extra minutes to continue.", Message(await Post(admin, "ContinueAttempt", ("attemptId", spent.ToString()), ("extraMinutes", "0"))));
        // No extraMinutes is sent here. The refusal comes from the attempt already being in
        // progress again.
        Assert.Equal("That student is already in the exam.", Message(await Post(admin, "ContinueAttempt", ("attemptId", ended.ToString()))));
    }

    [Fact]
    public async Task Bulk_actions_refuse_no_selection_and_unknown_actions_and_report_partial_success()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var live = await app.AttemptAsync(seed, 0, "InProgress", "B", "C");
        var done = await app.AttemptAsync(seed, 1, "Completed", "B", "C");
        (string, string)[] ticked = [("examId", seed.ExamId.ToString()), ("attemptIds", live.ToString()), ("attemptIds", done.ToString())];

        // The selection is checked before anything else, so an empty tick list is refused even
        // though EndAll is a known action.
        Assert.Equal("No students selected.", Message(await Post(admin, "BulkAction", ("action", "EndAll"), ("examId", seed.ExamId.ToString()))));
        Assert.Equal("Invalid action.", Message(await Post(admin, "BulkAction", [("action", "DeleteAll"), .. ticked])));

        // One attempt is live and one is finished, so only the first can be ended.
        var answer = await Post(admin, "BulkAction", [("action", "EndAll"), .. ticked]);
        Assert.True(answer.GetProperty("success").GetBoolean());
        // Partial success still counts as success; the message gives done / ticked and appends
        // each refusal's own message.
        Assert.Equal("Done for 1 of 2 student(s). Not done: That attempt was already finished.", Message(answer));
    }

    [Fact]
    public async Task Details_list_each_question_with_answers_and_the_violations()
    {
        var (app, admin, seed) = await StartAsync();
        using var _ = app;
        var id = await app.AttemptAsync(seed, 0, "Completed", "B", "A", "light");
        await app.Db(async db =>
        {
            db.Violations.Add(new Violation { AttemptId = id, ViolationType = "CopyAttempt", Timestamp = DateTime.UtcNow, Details = "Copy" });
            await db.SaveChangesAsync();
            // Flags the text answer as AI-marked without approving it. This sets up the theory
            // status text checked below.
            await db.StudentAnswers.Where(a => a.AnswerText != null).ExecuteUpdateAsync(s => s.SetProperty(a => a.AiMarked, true));
        });

        var details = await admin.GetFromJsonAsync<JsonElement>($"/LiveMonitor?handler=Details&attemptId={id}");

        var rows = details.GetProperty("rows").EnumerateArray().ToList();
        // One row per question of the exam, in the same order as the answers given: objective,
        // theory, objective.
        Assert.Equal(3, rows.Count);
        Assert.Equal(("B", "B", true), (rows[0].GetProperty("chosen").GetString(), rows[0].GetProperty("correct").GetString(), rows[0].GetProperty("isCorrect").GetBoolean()));
        // Theory rows carry the typed text as "chosen" and a status describing the AI marking.
        Assert.Equal(("light", "AI-marked, not approved"), (rows[1].GetProperty("chosen").GetString(), rows[1].GetProperty("theoryStatus").GetString()));
        Assert.Equal(("A", false), (rows[2].GetProperty("chosen").GetString(), rows[2].GetProperty("isCorrect").GetBoolean()));
        Assert.Equal("CopyAttempt", details.GetProperty("violations")[0].GetProperty("type").GetString());
    }

    [Fact]
    public async Task The_export_writes_a_csv_with_formula_cells_neutralised()
    {
        var (app, admin, seed) = await StartAsync(students: 1);
        using var _ = app;
        await app.Db(db => db.Students.ExecuteUpdateAsync(s => s.SetProperty(x => x.FirstName, "=HYPERLINK(\"x\")")));

        var response = await admin.GetAsync($"/LiveMonitor?handler=Export&examId={seed.ExamId}");
        // Strips the UTF-8 byte order mark and splits on both CR and LF. Dropping the empty pieces
        // leaves one entry per CSV record.
        var lines = (await response.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("Registration Number,Full Name,Status,Ended By,Objective Score", lines[0]);
        // The registration number is GVC, the two-digit UTC year and a three-digit index. The name
        // cell starts with an apostrophe so a spreadsheet reads the formula as text. Its inner
        // quotes are doubled and the cell is quoted, as CSV requires.
        Assert.StartsWith($"GVC{DateTime.UtcNow:yy}001,\"'=HYPERLINK(\"\"x\"\") No1\",NotStarted,", lines[1]);
    }
}
