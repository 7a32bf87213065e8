// Stands in for the school's server: serves the students in students.json, kept in memory
// while it runs, stores uploaded documents in an uploads folder and serves them back.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var app = WebApplication.Create(args);
var students = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "students.json"))).AsArray();
var uploads = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "uploads")).FullName;
// The form field of each document, and the profile field that then points at it.
var documentUrlFields = new Dictionary<string, string>
{
    ["AadharDocument"] = "AADHARURL",
    ["DOBDocument"] = "DOBurl",
    ["MarksSheetDocument"] = "MarksSheetUrl",
};

JsonNode FindStudent(string registration) => students.FirstOrDefault(s => (string)s["RegNo"] == registration);

app.MapGet("/api/StudentProfileApi/GetStudentProfile", (string StudentId) =>
    FindStudent(StudentId) is { } student ? Results.Content(student.ToJsonString(), "application/json") : Results.NotFound());

app.MapPost("/api/StudentDocumentApi/UploadDocuments", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var student = FindStudent(form["StudentId"]);
    var files = form.Files.Where(f => documentUrlFields.ContainsKey(f.Name)).ToList();
    if (student == null || files.Count == 0)
        return Results.Json(new { success = false, message = student == null ? "Unknown student" : "No document received" });

    foreach (var file in files)
    {
        var name = Path.GetFileName(file.FileName);
        using (var target = File.Create(Path.Combine(uploads, name)))
            await file.CopyToAsync(target);
        student[documentUrlFields[file.Name]] = $"{request.Scheme}://{request.Host}/documents/{Uri.EscapeDataString(name)}";
    }
    return Results.Json(new { success = true, message = $"{files.Count} document(s) uploaded" });
});

app.MapGet("/documents/{name}", (string name) =>
{
    var path = Path.Combine(uploads, Path.GetFileName(name));
    if (!File.Exists(path))
        return Results.NotFound();
    if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var contentType))
        contentType = "application/octet-stream";
    return Results.File(path, contentType);
});

app.Run();
