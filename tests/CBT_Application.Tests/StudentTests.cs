/*
 * Drives the student side: sign-in, the dashboard, the StudentExam page and its JSON handlers, the
 * results page, the background sweeper and the monitorHub SignalR hub. SittingAsync signs in
 * student 1 and opens the exam page, which creates the attempt and supplies the antiforgery token
 * that Call sends with each later handler request. Attempt reads the only attempt row, so tests
 * that use it keep exactly one attempt in the database. Several tests change times or exam flags
 * directly in the database and then check how the next request or the sweeper reacts.
 */
using System.Net;
using System.Text.Json;
using CBT_Application.Models;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Tests;

public class StudentTests
{
    /// <summary>
    /// Registration number for the 1-based student i: GVC, the two-digit UTC year and three digits.
    /// </summary>
    private static string Reg(int i) => $"GVC{DateTime.UtcNow:yy}{i:D3}";

    /// <summary>A licensed app with the seeded exam and student 1 signed in on the exam page.</summary>
    private static async Task<(TestApp App, Seed Seed, HttpClient Student, string Token)> SittingAsync()
    {
        var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        var student = await app.StudentAsync(Reg(1));
        // Loading the exam page starts the attempt, so later tests can read it with Attempt
        // straight away.
        var token = await student.TokenAsync($"/StudentExam?ExamId={seed.ExamId}");
        return (app, seed, student, token);
    }

    /// <summary>
    /// Posts to the named handler of the exam page with the token, reading the JSON reply.
    /// </summary>
    private static Task<JsonElement> Call(HttpClient student, Seed seed, string token, string handler, object? body = null) =>
        student.JsonAsync($"/StudentExam?ExamId={seed.ExamId}&handler={handler}", token, body);

    /// <summary>
    /// SingleAsync throws if there is not exactly one attempt.
    /// </summary>
    private static Task<ExamAttempt> Attempt(TestApp app) => app.Db(db => db.ExamAttempts.AsNoTracking().SingleAsync());

    [Fact]
    public async Task A_student_signs_in_with_the_registration_number_and_is_refused_with_a_wrong_or_empty_password()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        await app.SeedAsync();
        var client = app.Browser();

        Assert.Contains("Registration number and password are required.", await (await client.FormAsync("/StudentLogin", ("RegistrationNumber", ""), ("Password", ""))).TextAsync());
        Assert.Contains("Invalid registration number or password.", await (await client.FormAsync("/StudentLogin", ("RegistrationNumber", Reg(1)), ("Password", "guess"))).TextAsync());
        // An unknown registration number gets the same message as a wrong password.
        Assert.Contains("Invalid registration number or password.", await (await client.FormAsync("/StudentLogin", ("RegistrationNumber", "XX00999"), ("Password", "XX00999"))).TextAsync());

        var student = await app.StudentAsync(Reg(1));
        Assert.Contains(Reg(1), await student.HtmlAsync("/StudentDashboard"));
        // A client with no student sign-in is redirected to the student login page.
        Assert.Equal("/StudentLogin", (await app.Browser().GetAsync("/StudentDashboard")).Headers.Location?.AbsolutePath);
    }

    [Fact]
    public async Task The_dashboard_lists_only_the_active_exams_of_the_class_with_their_status()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        await app.Db(db =>
        {
            var other = new Class { ClassName = "JSS2" };
            // IsActive is not set, so this exam is stopped and must not be listed.
            db.Exams.Add(new Exam { Title = "Stopped exam", ClassId = seed.ClassId, SubjectId = seed.SubjectId, DurationMinutes = 10 });
            // Active, but for another class, so this exam must not be listed either.
            db.Exams.Add(new Exam { Title = "Other class exam", Class = other, SubjectId = seed.SubjectId, DurationMinutes = 10, IsActive = true });
            return db.SaveChangesAsync();
        });
        var student = await app.StudentAsync(Reg(1));

        var fresh = await student.HtmlAsync("/StudentDashboard");
        Assert.Contains($"/StudentExam?ExamId={seed.ExamId}\">Start", fresh);
        Assert.DoesNotContain("Stopped exam", fresh);
        Assert.DoesNotContain("Other class exam", fresh);

        // Opening the exam creates the attempt, which turns Start into Continue.
        await student.HtmlAsync($"/StudentExam?ExamId={seed.ExamId}");
        Assert.Contains("\">Continue", await student.HtmlAsync("/StudentDashboard"));
        await app.Db(db => db.ExamAttempts.ExecuteUpdateAsync(s => s.SetProperty(a => a.Status, "Completed")));
        Assert.Contains("\">View result", await student.HtmlAsync("/StudentDashboard"));
    }

    [Fact]
    public async Task Opening_an_exam_creates_one_attempt_and_reopening_reuses_it_with_saved_answers()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;

        // The option is sent in lower case; the page below shows it saved as "B".
        await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "b" });
        var page = await student.HtmlAsync($"/StudentExam?ExamId={seed.ExamId}");

        // Reopening the page reused the attempt instead of adding a second one.
        Assert.Equal(1, await app.Db(db => db.ExamAttempts.CountAsync()));
        Assert.Contains($"value=\"B\" data-question=\"{seed.QuestionIds[0]}\" checked=\"checked\"", page);
        Assert.Contains("Read the passage.", page);
    }

    [Fact]
    public async Task Saving_answers_updates_one_row_and_refuses_bad_options_and_questions_outside_the_exam()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;
        var foreign = await app.Db(async db =>
        {
            // A question in another subject, so it is not part of this exam.
            var q = new Question { Subject = new Subject { SubjectName = "English", ClassId = seed.ClassId }, QuestionText = "?", CorrectAnswer = "A" };
            db.Add(q);
            await db.SaveChangesAsync();
            return q.Id;
        });

        Assert.Equal(1, (await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "A" })).GetProperty("answered").GetInt32());
        // Saving a second time to the same question replaces the one answer row, stored
        // upper-cased as "C".
        await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "c" });
        Assert.Equal("C", await app.Db(db => db.StudentAnswers.Select(a => a.SelectedOption).SingleAsync()));

        Assert.Equal("BAD_OPTION", (await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "E" })).GetProperty("error").GetString());
        Assert.Equal("BAD_QUESTION", (await Call(student, seed, token, "SaveAnswer", new { questionId = foreign, selectedOption = "A" })).GetProperty("error").GetString());
        // A text answer for this question is refused with the same code as a question outside the
        // exam.
        Assert.Equal("BAD_QUESTION", (await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[2], answerText = "x" })).GetProperty("error").GetString());

        await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[3], answerText = "light" });
        // Marks the saved theory answer as AI-marked, approved and suggested 2 marks, so the next
        // save can be seen to undo that.
        await app.Db(db => db.StudentAnswers.Where(a => a.AnswerText != null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.AiMarked, true).SetProperty(a => a.AiApproved, true).SetProperty(a => a.AiSuggestedScore, 2)));
        // Changing the text resets all three AI fields, so the new answer has to be marked again.
        await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[3], answerText = "light and oxygen" });
        var theory = await app.Db(db => db.StudentAnswers.SingleAsync(a => a.AnswerText != null));
        Assert.Equal((false, false, (int?)null), (theory.AiMarked, theory.AiApproved, theory.AiSuggestedScore));
    }

    [Fact]
    public async Task Ping_gives_the_seconds_left_on_the_server_clock()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;
        // Ten minutes used of a 30-minute exam leaves 20 × 60 = 1200 seconds. The range allows up
        // to 5 seconds for the request.
        await app.Db(db => db.ExamAttempts.ExecuteUpdateAsync(s => s.SetProperty(a => a.StartTime, DateTime.UtcNow.AddMinutes(-10))));

        var remaining = (await Call(student, seed, token, "Ping")).GetProperty("remainingSeconds").GetInt32();

        Assert.InRange(remaining, 20 * 60 - 5, 20 * 60);
    }

    [Fact]
    public async Task The_third_violation_after_the_baseline_submits_the_exam()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;
        var attemptId = (await Attempt(app)).Id;
        await app.Db(async db =>
        {
            // Two violations already exist and the baseline is set to 2, so neither counts toward
            // the limit.
            db.Violations.AddRange(new Violation { AttemptId = attemptId, ViolationType = "TabSwitch" }, new Violation { AttemptId = attemptId, ViolationType = "TabSwitch" });
            await db.SaveChangesAsync();
            await db.ExamAttempts.ExecuteUpdateAsync(s => s.SetProperty(a => a.ViolationBaseline, 2));
        });

        // Numbering restarts after the baseline: this is violation 1, not 3.
        Assert.Equal(1, (await Call(student, seed, token, "LogViolation", new { violationType = "CopyAttempt" })).GetProperty("violationNumber").GetInt32());
        Assert.Equal(2, (await Call(student, seed, token, "LogViolation", new { violationType = "PasteAttempt" })).GetProperty("violationNumber").GetInt32());
        // The third violation past the baseline ends the attempt and sends the student to the
        // result page.
        var third = await Call(student, seed, token, "LogViolation", new { violationType = "TabSwitch" });

        Assert.True(third.GetProperty("autoSubmitted").GetBoolean());
        Assert.Equal($"/StudentExamResults?attemptId={attemptId}", third.GetProperty("redirect").GetString());
        Assert.Equal(("Completed", "Violations"), ((await Attempt(app)).Status, (await Attempt(app)).SubmitReason));
        // Once finished, the attempt accepts no more answers.
        Assert.Equal("FINISHED", (await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "A" })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Submitting_with_answers_grades_the_attempt_and_shows_the_result()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;
        // B is correct and A is not (C is the right option), and the theory answer waits for
        // marking.
        var answers = JsonSerializer.Serialize(new object[]
        {
            new { questionId = seed.QuestionIds[0], selectedOption = "B" },
            new { questionId = seed.QuestionIds[1], selectedOption = "A" },
            new { questionId = seed.QuestionIds[3], answerText = "light" }
        });

        var submitted = await student.FormAsync($"/StudentExam?ExamId={seed.ExamId}&handler=SubmitExam", ("answersJson", answers));

        var attempt = await Attempt(app);
        // Score 1 of 2 objective questions, with one theory answer pending.
        Assert.Equal(("Completed", "Manual", 1, 2, 1), (attempt.Status, attempt.SubmitReason, attempt.Score, attempt.TotalQuestions, attempt.TheoryPending));
        var result = await student.HtmlAsync(submitted.Headers.Location!.OriginalString);
        Assert.Contains("1 / 2 (50%)", result);
        Assert.Contains("waiting to be marked (out of 4)", result);
    }

    [Fact]
    public async Task Past_the_deadline_the_attempt_is_graded_as_time_up_and_a_stopped_exam_ends_it()
    {
        var (app, seed, student, token) = await SittingAsync();
        using var _ = app;
        await Call(student, seed, token, "SaveAnswer", new { questionId = seed.QuestionIds[0], selectedOption = "B" });
        // Moves the start 45 minutes back, 15 minutes past the 30-minute duration.
        await app.Db(db => db.ExamAttempts.ExecuteUpdateAsync(s => s.SetProperty(a => a.StartTime, DateTime.UtcNow.AddMinutes(-45))));

        // Opening the page after the deadline grades the attempt and redirects instead of showing
        // questions.
        var late = await student.GetAsync($"/StudentExam?ExamId={seed.ExamId}");

        Assert.StartsWith("/StudentExamResults", late.Headers.Location?.OriginalString);
        var attempt = await Attempt(app);
        Assert.Equal(("TimeUp", 1), (attempt.SubmitReason, attempt.Score));
        // The end time is set to the deadline, StartTime + 30 minutes, not to the moment of
        // grading.
        Assert.Equal(attempt.StartTime!.Value.AddMinutes(30), attempt.EndTime!.Value, TimeSpan.FromSeconds(1));

        await app.Db(async db =>
        {
            // Removing the attempt lets the next page load start a new one.
            db.ExamAttempts.RemoveRange(db.ExamAttempts);
            await db.SaveChangesAsync();
        });
        var token2 = await student.TokenAsync($"/StudentExam?ExamId={seed.ExamId}");
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, false)));
        // Once the exam is stopped, even a Ping ends the attempt, recording ExamStopped.
        Assert.Equal("FINISHED", (await Call(student, seed, token2, "Ping")).GetProperty("error").GetString());
        Assert.Equal("ExamStopped", (await Attempt(app)).SubmitReason);

        // A page left open after the stop submits its answers: they are refused and the stop stands.
        await app.Db(async db =>
        {
            db.ExamAttempts.RemoveRange(db.ExamAttempts);
            await db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, true));
            await db.SaveChangesAsync();
        });
        var token3 = await student.TokenAsync($"/StudentExam?ExamId={seed.ExamId}");
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.IsActive, false)));
        // The submit carries a saved answer, but the exam was stopped before it arrived.
        await student.PostAsync($"/StudentExam?ExamId={seed.ExamId}&handler=SubmitExam", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["answersJson"] = JsonSerializer.Serialize(new[] { new { questionId = seed.QuestionIds[0], selectedOption = "B" } }),
            ["__RequestVerificationToken"] = token3
        }));
        // The submit is refused: no answer is stored and the reason remains ExamStopped.
        Assert.Equal(("ExamStopped", 0), ((await Attempt(app)).SubmitReason, await app.Db(db => db.StudentAnswers.CountAsync())));
    }

    [Fact]
    public async Task The_results_page_shows_only_the_students_own_finished_attempt()
    {
        var (app, seed, student, _) = await SittingAsync();
        using var __ = app;
        var own = (await Attempt(app)).Id;
        var other = await app.AttemptAsync(seed, 1, "Completed", "B", "C");

        // The student's own attempt is still in progress, so the results page sends them back to
        // the exam.
        Assert.Equal($"/StudentExam?ExamId={seed.ExamId}", (await student.GetAsync($"/StudentExamResults?attemptId={own}")).Headers.Location?.OriginalString);
        // Another student's attempt is never shown; the request goes to the dashboard.
        Assert.Equal("/StudentDashboard", (await student.GetAsync($"/StudentExamResults?attemptId={other}")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task The_sweeper_finalizes_attempts_whose_time_is_up_or_whose_exam_was_stopped()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        // Started 40 minutes ago, past the 30-minute duration.
        var late = await app.AttemptAsync(seed, 0, "InProgress", "B", null, start: DateTime.UtcNow.AddMinutes(-40));
        // Still within time, so the sweeper must leave it alone.
        await app.AttemptAsync(seed, 1, "InProgress", "B", null);
        await app.AttemptAsync(seed with { ExamId = await app.Db(async db =>
        {
            // IsActive is not set, so this exam counts as stopped.
            var exam = new Exam { Title = "Stopped", ClassId = seed.ClassId, SubjectId = seed.SubjectId, DurationMinutes = 30 };
            db.Add(exam);
            await db.SaveChangesAsync();
            return exam.Id;
        }) }, 2, "InProgress", "B", null);
        app.Browser();   // starts the program and its sweeper

        await WaitFor(() => app.Db(db => db.ExamAttempts.AnyAsync(a => a.Id == late && a.Status == "Completed")));
        // Ordered by id, which follows creation order. A null reason shows the status, so the
        // untouched attempt reads InProgress.
        var reasons = await app.Db(db => db.ExamAttempts.OrderBy(a => a.Id).Select(a => a.SubmitReason ?? a.Status).ToListAsync());
        Assert.Equal(["TimeUp", "InProgress", "ExamStopped"], reasons);
    }

    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        // Polls up to 90 times at 500 ms, about 45 seconds. The final assertion checks once more,
        // so the test fails if the condition never holds.
        for (var i = 0; i < 90 && !await condition(); i++) await Task.Delay(500);
        Assert.True(await condition());
    }

    [Fact]
    public async Task A_hub_event_reaches_the_boards_watching_that_exam_only_and_only_staff_watch_or_send_actions()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        var attemptId = await app.AttemptAsync(seed, 0, "InProgress", "B", null);
        await app.AdminAsync();
        var cookies = new CookieContainer();
        // The admin sign-in cookie is caught in this container and sent by hand on the admin hub
        // connections.
        await app.CreateDefaultClient(new CookieContainerHandler(cookies)).FormAsync("/Login", ("Email", "admin@test.school"), ("Password", "Admin#123"));
        // Connects through the in-memory test server using long polling. Only admin connections
        // carry the sign-in cookie.
        HubConnection Connect(bool admin) => new HubConnectionBuilder().WithUrl("http://localhost/monitorHub", o =>
        {
            o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            o.Headers["X-Device-ID"] = "test-device";
            if (admin) o.Headers["Cookie"] = cookies.GetCookieHeader(new Uri("http://localhost"));
        }).Build();
        await using var board = Connect(admin: true);
        await using var otherBoard = Connect(admin: true);
        await using var exam = Connect(admin: false);
        // Completed by the first progress event the watching board receives.
        var received = new TaskCompletionSource<JsonElement>();
        var otherReceived = false;
        board.On<JsonElement>("ReceiveStudentProgress", p => received.TrySetResult(p));
        otherBoard.On<JsonElement>("ReceiveStudentProgress", _ => otherReceived = true);
        await Task.WhenAll(board.StartAsync(), otherBoard.StartAsync(), exam.StartAsync());
        await board.InvokeAsync("JoinExamRoom", seed.ExamId);
        // This board watches a different exam id, so it must not receive progress for the seeded
        // exam.
        await otherBoard.InvokeAsync("JoinExamRoom", seed.ExamId + 100);

        // Sent from the connection with no staff sign-in, reporting 1 question answered for the
        // attempt.
        await exam.InvokeAsync("StudentProgressUpdated", attemptId, 1, 3);

        var progress = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The event names the attempt's student by registration number.
        Assert.Equal((attemptId, Reg(1), 1), (progress.GetProperty("attemptId").GetInt32(), progress.GetProperty("studentRegNumber").GetString(), progress.GetProperty("answeredCount").GetInt32()));
        // Leaves time for a stray event to reach the other board before checking that none did.
        await Task.Delay(500);
        Assert.False(otherReceived);

        var action = new TaskCompletionSource<JsonElement>();
        // Registered before the action is sent so the event is not missed.
        board.On<JsonElement>("AdminAction", a => action.TrySetResult(a));
        // The connection with no staff sign-in may neither send actions nor watch an exam room.
        await Assert.ThrowsAsync<HubException>(() => exam.InvokeAsync("AdminActionExecuted", seed.ExamId, "EndAttempt", "Fake"));
        await Assert.ThrowsAsync<HubException>(() => exam.InvokeAsync("JoinExamRoom", seed.ExamId));
        // Sent from the board watching the other exam, yet it reaches the seeded exam's board. The
        // exam id argument, not the sender's room, picks who gets the action.
        await otherBoard.InvokeAsync("AdminActionExecuted", seed.ExamId, "ResetAttempt", "Reset.");
        Assert.Equal("Reset.", (await action.Task.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("message").GetString());
    }
}
