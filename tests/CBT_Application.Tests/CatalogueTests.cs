/*
 * Drives the admin catalogue pages for classes, subjects, students, questions and exams through an
 * admin HttpClient on a licensed TestApp. It checks validation messages, redirects and what ends
 * up in the database. The helpers build uploads in memory: Zip fills an archive whose entries all
 * hold the Png bytes, and Sheet writes rows into an xlsx workbook. Most tests seed the standard
 * class, subject, questions and students first. Several rely on registration numbers made of a
 * fixed prefix, the current two-digit year and a three-digit sequence.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using ClosedXML.Excel;
using CBT_Application.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Tests;

public class CatalogueTests
{
    /// <summary>
    /// Bytes used as the content of every uploaded image file.
    /// </summary>
    private static readonly byte[] Png = Convert.FromHexString(
        "89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D49444154789C6360000002000154A24F5D0000000049454E44AE426082");

    /// <summary>
    /// Two-digit UTC year, the part of a registration number that follows the prefix.
    /// </summary>
    private static string Year => DateTime.UtcNow.ToString("yy");

    /// <summary>
    /// Every named entry gets the same Png bytes, so only the names decide how the upload handles
    /// each file.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var name in names)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(Png);
        // The archive's own using block has ended by now, which writes the zip's central
        // directory; reading the stream before that point would give an incomplete zip.
        return stream.ToArray();
    }

    private static byte[] Sheet(params string[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Sheet1");
        // ClosedXML cells are one-based, so each index is shifted by one, and rows[0] becomes the
        // header row.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = rows[r][c];
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Licenses first, then signs in the admin client. There is no seed here, so tests that need
    /// data add their own.
    /// </summary>
    private static async Task<(TestApp App, HttpClient Admin)> StartAsync()
    {
        var app = new TestApp();
        await app.LicenseAsync();
        return (app, await app.AdminAsync());
    }

    [Fact]
    public async Task Classes_are_created_edited_and_deleted_and_a_nameless_class_is_refused()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;

        // An empty name fails model validation with the standard required-field message.
        var empty = await admin.FormAsync("/Classes/Create", ("Class.ClassName", ""));
        Assert.Contains("The ClassName field is required.", await empty.TextAsync());

        Assert.Equal("/Classes", (await admin.FormAsync("/Classes/Create", ("Class.ClassName", "JSS1"), ("Class.Description", "Junior"))).Headers.Location?.OriginalString);
        // The new class id is read back from the database, since the create redirect does not
        // carry it.
        var id = await app.Db(db => db.Classes.Select(c => c.Id).SingleAsync());
        await admin.FormAsync($"/Classes/Edit?id={id}", ("Class.Id", id.ToString()), ("Class.ClassName", "JSS 1"), ("Class.Description", "First year"));
        Assert.Contains("JSS 1", await admin.HtmlAsync("/Classes"));

        // A student in the class shows what deleting the class does to its members.
        await app.Db(db => { db.Students.Add(new Student { FirstName = "Ada", LastName = "Obi", ClassId = id }); return db.SaveChangesAsync(); });
        Assert.Equal("/Classes", (await admin.FormAsync($"/Classes/Delete?id={id}")).Headers.Location?.OriginalString);
        Assert.False(await app.Db(db => db.Classes.AnyAsync()));
        // The student row survives, with ClassId set to null.
        Assert.Null(await app.Db(db => db.Students.Select(s => s.ClassId).SingleAsync()));
    }

    [Fact]
    public async Task Subjects_are_stored_with_the_class_name_once_after_create_and_edit()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        // A class created directly in the database gives the subject form a real class id.
        var classId = await app.Db(async db => { var c = new Class { ClassName = "JSS1" }; db.Add(c); await db.SaveChangesAsync(); return c.Id; });

        var empty = await admin.FormAsync("/Subjects/Create", ("ClassId", "0"), ("SubjectName", ""));
        Assert.Contains("Please select a valid class.", await empty.TextAsync());
        Assert.Contains("Subject name is required.", await empty.TextAsync());

        // The name is trimmed and the class name appended: Mathematics in class JSS1 is stored as
        // Mathematics JSS1.
        await admin.FormAsync("/Subjects/Create", ("ClassId", classId.ToString()), ("SubjectName", " Mathematics "));
        var subject = await app.Db(db => db.Subjects.SingleAsync());
        Assert.Equal("Mathematics JSS1", subject.SubjectName);

        // The edit form shows the name without the class suffix, so saving it back does not append
        // the class a second time.
        Assert.Contains("value=\"Mathematics\"", await admin.HtmlAsync($"/Subjects/Edit?id={subject.Id}"));
        await admin.FormAsync($"/Subjects/Edit?id={subject.Id}", ("Id", subject.Id.ToString()), ("ClassId", classId.ToString()),
            ("SubjectName", "Mathematics"), ("Description", "Numbers"));
        Assert.Equal("Mathematics JSS1", await app.Db(db => db.Subjects.Select(s => s.SubjectName).SingleAsync()));
        Assert.Contains("Mathematics JSS1", await admin.HtmlAsync("/Subjects"));
    }

    [Fact]
    public async Task Students_import_from_csv_with_registration_numbers_hashed_passwords_and_skipped_duplicates()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync(students: 1);
        var csv = Encoding.UTF8.GetBytes("FirstName,LastName\nStudent,No1\nAda,Obi\nAda,Obi\n,Eze\nBola,Ade\n");

        // A file without both header columns is refused as a whole.
        var missing = await admin.UploadAsync("/Students/BulkUpload", "ExcelFile", "s.csv", Encoding.UTF8.GetBytes("Name\nAda\n"), ("SelectedClassId", seed.ClassId.ToString()));
        Assert.Contains("CSV must contain columns: FirstName and LastName.", await missing.TextAsync());

        var html = await (await admin.UploadAsync("/Students/BulkUpload", "ExcelFile", "s.csv", csv, ("SelectedClassId", seed.ClassId.ToString()))).TextAsync();

        Assert.Contains("Successfully imported 2 students. 3 entries failed.", html);
        Assert.Contains("Line/row 2: Student No1 already exists in the selected class or is repeated in the file. Skipped.", html);
        Assert.Contains("Line/row 4: Ada Obi already exists", html);
        var ada = await app.Db(db => db.Students.SingleAsync(s => s.FirstName == "Ada"));
        // The seeded student holds sequence 001, so the first imported student gets 002 and the
        // next gets 003.
        Assert.Equal($"GVC{Year}002", ada.RegistrationNumber);
        // The password is a BCrypt hash of the registration number itself.
        Assert.True(BCrypt.Net.BCrypt.Verify(ada.RegistrationNumber, ada.Password));
        Assert.Contains($"GVC{Year}003", await admin.HtmlAsync("/Students"));
    }

    [Fact]
    public async Task The_student_template_downloads_and_imports_as_an_xlsx()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync(students: 0);

        // The template served for download is itself a valid import file with three sample
        // students.
        var template = await admin.GetAsync("/Students/BulkUpload?handler=DownloadTemplate");
        var bytes = await template.Content.ReadAsByteArrayAsync();
        var html = await (await admin.UploadAsync("/Students/BulkUpload", "ExcelFile", "Student_Import_Template.xlsx", bytes, ("SelectedClassId", seed.ClassId.ToString()))).TextAsync();

        Assert.Contains("Successfully imported 3 students.", html);
        Assert.Equal(new[] { "Jane", "John", "Michael" }, await app.Db(db => db.Students.Select(s => s.FirstName).OrderBy(n => n).ToListAsync()));
    }

    [Fact]
    public async Task Editing_a_student_without_a_class_shows_the_error_and_keeps_the_student()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync(students: 1);
        var id = seed.StudentIds[0].ToString();

        // An empty ClassId is refused, and the stored student keeps its first name and class.
        var refused = await (await admin.FormAsync($"/Students/Edit?id={id}", ("Student.Id", id), ("Student.FirstName", "Changed"), ("Student.LastName", "Name"), ("Student.ClassId", ""))).TextAsync();
        Assert.Contains("Please select a class.", refused);
        Assert.Equal(("Student", seed.ClassId), await app.Db(db => db.Students.Select(s => new ValueTuple<string, int>(s.FirstName, s.ClassId!.Value)).SingleAsync()));

        // With a class chosen the edit saves, and the photo is stored under the student's
        // registration number with the upload's extension.
        var saved = await admin.UploadAsync($"/Students/Edit?id={id}", "ImageFile", "me.png", Png,
            ("Student.Id", id), ("Student.FirstName", "Changed"), ("Student.LastName", "Name"), ("Student.ClassId", seed.ClassId.ToString()));
        Assert.Equal("/Students", saved.Headers.Location?.OriginalString);
        var student = await app.Db(db => db.Students.SingleAsync());
        Assert.Equal(("Changed", $"/uploads/students/GVC{Year}001.png"), (student.FirstName, student.ImagePath));
    }

    [Fact]
    public async Task A_photo_zip_links_photos_by_registration_number_and_reports_unknown_ones()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        await app.SeedAsync(students: 2);

        // Two students are seeded. The lower-case file name still matches the second student's
        // registration number, an unknown number fails, and the text file fails too: 1 uploaded, 2
        // failed.
        var html = await (await admin.UploadAsync("/Students/ImageUpload", "ZipFile", "photos.zip", Zip($"gvc{Year}002.jpg", "XYZ99001.png", "notes.txt"))).TextAsync();

        Assert.Contains("Successfully uploaded 1 student images. 2 files failed.", html);
        Assert.Contains("'XYZ99001.png' - Registration number 'XYZ99001' not found in database.", html);
        // The stored path uses the registration number as held in the database, in upper case,
        // with the file's own extension.
        Assert.Equal($"/uploads/students/GVC{Year}002.jpg", await app.Db(db => db.Students.Where(s => s.RegistrationNumber == $"GVC{Year}002").Select(s => s.ImagePath).SingleAsync()));
    }

    [Fact]
    public async Task The_question_list_filters_by_subject_and_type_and_pages_by_fifteen()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();
        // Sixteen questions in a second subject of the same class bring the total to 20, alongside
        // the seed subject's 4.
        await app.Db(db =>
        {
            var other = new Subject { SubjectName = "English JSS1", ClassId = seed.ClassId };
            for (var i = 1; i <= 16; i++)
                db.Questions.Add(new Question { Subject = other, QuestionNumber = i, QuestionText = $"English {i}", CorrectAnswer = "A" });
            return db.SaveChangesAsync();
        });

        Assert.Contains("20 question(s).", await admin.HtmlAsync("/Questions"));
        // The subject filter leaves only the seed subject's 4 questions; the type filter finds the
        // single theory question and lists its text.
        Assert.Contains("4 question(s).", await admin.HtmlAsync($"/Questions?SubjectFilter={seed.SubjectId}"));
        var theory = await admin.HtmlAsync("/Questions?TypeFilter=Theory");
        Assert.Contains("1 question(s).", theory);
        Assert.Contains("Explain photosynthesis.", theory);

        // Fifteen questions per page: page 2 holds the remaining 5 of 20, counted by their edit
        // links, and the current page number is shown in bold.
        var second = await admin.HtmlAsync("/Questions?CurrentPage=2");
        Assert.Contains("<strong>2</strong>", second);
        Assert.Equal(5, second.Split("/Questions/Edit?id=").Length - 1);
    }

    [Fact]
    public async Task Deleting_all_questions_of_a_subject_removes_them_with_their_answers()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();
        // A finished attempt gives the questions answers, so the bulk delete has to remove those
        // too.
        await app.AttemptAsync(seed, 0, "Completed", "B", "C", "light");

        // Subject 0 redirects back, and the prompt appears on the page the redirect leads to.
        var none = await admin.FormAsync("/Questions?handler=DeleteAllForSubject", ("subjectId", "0"));
        Assert.Contains("Please select a subject first.", await admin.HtmlAsync(none.Headers.Location!.OriginalString));

        var done = await admin.FormAsync("/Questions?handler=DeleteAllForSubject", ("subjectId", seed.SubjectId.ToString()));
        // All 4 of the seed subject's questions are deleted, and with them every student answer.
        Assert.Contains("4 question(s) deleted from the selected subject.", await admin.HtmlAsync(done.Headers.Location!.OriginalString));
        Assert.False(await app.Db(db => db.Questions.AnyAsync()));
        Assert.False(await app.Db(db => db.StudentAnswers.AnyAsync()));
    }

    [Fact]
    public async Task Questions_are_created_and_edited_only_with_four_options_and_a_key_unless_a_passage()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();
        (string, string)[] Fields(string? optionD, string? key, bool reference = false) =>
        [
            ("ClassId", seed.ClassId.ToString()), ("SubjectId", seed.SubjectId.ToString()), ("QuestionType", "Objective"),
            ("QuestionText", "Which is even?"), ("OptionA", "1"), ("OptionB", "2"), ("OptionC", "3"), ("OptionD", optionD ?? ""),
            ("CorrectAnswer", key ?? ""), ("MaxScore", "0"), ("IsReference", reference ? "true" : "false")
        ];

        // Fields builds an objective question form. With option D and the key left empty, both
        // checks report an error.
        var refused = await (await admin.FormAsync("/Questions/Create", Fields(null, null))).TextAsync();
        Assert.Contains("All options are required for objective questions.", refused);
        Assert.Contains("Please select the correct answer.", refused);

        // With four options and key B the question is saved and numbered 4, after the seeded
        // questions.
        Assert.Equal("/Questions", (await admin.FormAsync("/Questions/Create", Fields("5", "B"))).Headers.Location?.OriginalString);
        // A reference passage needs neither options nor a key, and its options are stored as null.
        Assert.Equal("/Questions", (await admin.FormAsync("/Questions/Create", Fields(null, null, reference: true))).Headers.Location?.OriginalString);
        var created = await app.Db(db => db.Questions.Where(q => q.QuestionText == "Which is even?").OrderBy(q => q.Id).ToListAsync());
        Assert.Equal((4, "B"), (created[0].QuestionNumber!.Value, created[0].CorrectAnswer));
        Assert.True(created[1].IsReference);
        Assert.Null(created[1].OptionA);

        var id = created[0].Id.ToString();
        // Editing runs the same checks: a missing key is refused, then key D is saved.
        var editRefused = await admin.FormAsync($"/Questions/Edit?id={id}", [("Id", id), .. Fields("5", null)]);
        Assert.Contains("Please select the correct answer.", await editRefused.TextAsync());
        await admin.FormAsync($"/Questions/Edit?id={id}", [("Id", id), .. Fields("4", "D")]);
        Assert.Equal("D", await app.Db(db => db.Questions.Where(q => q.Id == created[0].Id).Select(q => q.CorrectAnswer).SingleAsync()));

        Assert.Equal("/Questions", (await admin.FormAsync($"/Questions/Delete?id={id}")).Headers.Location?.OriginalString);
        Assert.False(await app.Db(db => db.Questions.AnyAsync(q => q.Id == created[0].Id)));
    }

    [Fact]
    public async Task Question_import_reports_bad_keys_and_numbers_on_after_existing_questions_from_csv_and_xlsx()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();
        (string, string)[] target = [("ClassId", seed.ClassId.ToString()), ("SubjectId", seed.SubjectId.ToString()), ("QuestionType", "Objective")];
        var csv = Encoding.UTF8.GetBytes("Question,OptionA,OptionB,OptionC,OptionD,CorrectAnswer\nCapital of France?,Paris,Rome,Lagos,Accra,a\nBad key?,1,2,3,4,E\n\"Larger, 2 or 3?\",2,3,\"both, equally\",none,b\n");

        var fromCsv = await (await admin.UploadAsync("/Questions/BulkUpload", "ExcelFile", "q.csv", csv, target)).TextAsync();
        Assert.Contains("Successfully imported 2 questions. 1 rows failed.", fromCsv);
        Assert.Contains("Line 3: Correct answer must be A, B, C, or D.", fromCsv);

        var xlsx = Sheet(["Question", "OptionA", "OptionB", "OptionC", "OptionD", "CorrectAnswer"], ["Largest planet?", "Mars", "Jupiter", "Venus", "Earth", "B"]);
        // An xlsx with the same columns imports too and carries on the numbering.
        Assert.Contains("Successfully imported 1 questions.", await (await admin.UploadAsync("/Questions/BulkUpload", "ExcelFile", "q.xlsx", xlsx, target)).TextAsync());

        var imported = await app.Db(db => db.Questions.Where(q => q.Id > seed.QuestionIds.Max()).OrderBy(q => q.Id)
            .Select(q => new ValueTuple<int?, string?, string?>(q.QuestionNumber, q.CorrectAnswer, q.OptionC)).ToListAsync());
        // The questions from the CSV are numbered 4 and 5 and the one from the sheet 6, all after
        // the seeded ones.
        Assert.Equal([(4, "A", "Lagos"), (5, "B", "both, equally"), (6, "B", "Venus")], imported);

        var template = await (await admin.GetAsync("/Questions/BulkUpload?handler=DownloadTemplate")).Content.ReadAsByteArrayAsync();
        // The downloaded template, uploaded as theory, gives 2 questions.
        var theory = await (await admin.UploadAsync("/Questions/BulkUpload", "ExcelFile", "t.xlsx", template,
            ("ClassId", seed.ClassId.ToString()), ("SubjectId", seed.SubjectId.ToString()), ("QuestionType", "Theory"))).TextAsync();
        Assert.Contains("Successfully imported 2 questions.", theory);
    }

    [Fact]
    public async Task An_image_zip_attaches_images_by_question_number()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();

        // 2.png maps to question number 2. No question has number 99, and cover.png has no number
        // in its name, so only one image is attached.
        var html = await (await admin.UploadAsync("/Questions/ImageUpload", "ZipFile", "images.zip", Zip("2.png", "99.png", "cover.png"),
            ("ClassId", seed.ClassId.ToString()), ("SubjectId", seed.SubjectId.ToString()), ("QuestionType", "Objective"))).TextAsync();

        Assert.Contains("Successfully ingested and mapped 1 illustration assets.", html);
        Assert.Contains("Question #99 does not exist", html);
        Assert.Contains("'cover.png' - Invalid format", html);
        var image = await app.Db(db => db.Questions.Where(q => q.Id == seed.QuestionIds[1]).Select(q => q.ImagePath).SingleAsync());
        // The stored name starts with Q, the subject id and the question number; the rest differs
        // per upload, so only this prefix is checked.
        Assert.StartsWith($"/uploads/questions/Q_{seed.SubjectId}_2_", image);
    }

    [Fact]
    public async Task A_word_file_converts_into_an_import_sheet()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        using var docx = new MemoryStream();
        // A one-question Word document, one paragraph per line: the question, four lettered
        // options and a line naming the correct letter.
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            var lines = new[] { "What is the capital of Nigeria?", "A. Lagos", "B. Abuja", "C. Kano", "D. Ibadan", "Correct B" };
            doc.AddMainDocumentPart().Document = new Document(new Body(lines.Select(l => new Paragraph(new Run(new Text(l))))));
        }

        // The converter answers with an xlsx download, not a page.
        var response = await admin.UploadAsync("/Questions/WordConverter", "wordFile", "questions.docx", docx.ToArray());

        Assert.Equal("converted_questions.xlsx", response.Content.Headers.ContentDisposition?.FileName);
        using var workbook = new XLWorkbook(await response.Content.ReadAsStreamAsync());
        // Row 1 is the header. Row 2 holds the question, the options with their letter prefixes
        // stripped, and the key as a bare letter.
        var row = workbook.Worksheet(1).Row(2);
        Assert.Equal(["What is the capital of Nigeria?", "Lagos", "Abuja", "Kano", "Ibadan", "B"], Enumerable.Range(1, 6).Select(c => row.Cell(c).GetString()));
        // A file named .doc is refused with a message.
        Assert.Contains("Only .docx files are supported.", await (await admin.UploadAsync("/Questions/WordConverter", "wordFile", "q.doc", [1])).TextAsync());
    }

    [Fact]
    public async Task Exams_are_created_then_started_and_stopped()
    {
        var (app, admin) = await StartAsync();
        using var _ = app;
        var seed = await app.SeedAsync();

        // An empty title and subject 0 both fail. Duration 0 is sent as well, but no message for
        // it is checked.
        var refused = await (await admin.FormAsync("/Exams?handler=Create", ("Title", ""), ("ClassId", seed.ClassId.ToString()), ("SubjectId", "0"), ("DurationMinutes", "0"))).TextAsync();
        Assert.Contains("Title is required.", refused);
        Assert.Contains("Please select a subject of the class.", refused);

        // The new exam keeps its duration and type filter, and it stays inactive until SetActive
        // turns it on.
        await admin.FormAsync("/Exams?handler=Create", ("Title", "Theory test"), ("ClassId", seed.ClassId.ToString()),
            ("SubjectId", seed.SubjectId.ToString()), ("DurationMinutes", "45"), ("QuestionTypeFilter", "Theory"));
        var exam = await app.Db(db => db.Exams.SingleAsync(e => e.Title == "Theory test"));
        Assert.Equal((45, "Theory", false), (exam.DurationMinutes, exam.QuestionTypeFilter, exam.IsActive));

        // SetActive is a posted handler that takes the exam id and the flag in the query string.
        await admin.FormAsync($"/Exams?handler=SetActive&id={exam.Id}&isActive=true");
        Assert.True(await app.Db(db => db.Exams.Where(e => e.Id == exam.Id).Select(e => e.IsActive).SingleAsync()));
        // Stopping redirects, and the page the redirect leads to names the stopped exam.
        var stopped = await admin.FormAsync($"/Exams?handler=SetActive&id={exam.Id}&isActive=false");
        Assert.Contains("Exam 'Theory test' stopped.", await admin.HtmlAsync(stopped.Headers.Location!.OriginalString));
        Assert.False(await app.Db(db => db.Exams.Where(e => e.Id == exam.Id).Select(e => e.IsActive).SingleAsync()));
    }
}
