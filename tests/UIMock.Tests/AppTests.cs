/*
 * End-to-end tests that drive the profile page through Phone against a live SchoolApi process.
 * They assert on the text screen Phone renders and on the profile the server holds. The
 * constructor starts the server and writes a small photo file, and Dispose kills the server and
 * deletes the file. Because each test gets a new server process, students.json is read afresh,
 * though files in the uploads folder stay on disk.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using PhoneHost;
using UIMock;
using UIMock.Models;

namespace UIMock.Tests;

// Each test starts the school API stand-in on a free loopback port and the app as the phone
// stand-in starts it. The tests of this class run one at a time: the app's state is static.
public sealed class AppTests : IDisposable
{
    readonly Process server;
    readonly string api;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own Phone.
    /// </summary>
    readonly Phone phone = new();
    /// <summary>
    /// A GUID name keeps the file from clashing with others in the temp folder.
    /// </summary>
    readonly string photo = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");

    public AppTests()
    {
        // Port 0 lets the system pick a free port, and the server prints the address it chose to
        // standard output.
        server = Process.Start(new ProcessStartInfo("dotnet", ["SchoolApi.dll", "--urls", "http://127.0.0.1:0"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        });
        string line;
        // Reads lines until the listening line appears; if the server exits first, ReadLine
        // returns null and Contains throws.
        while (!(line = server.StandardOutput.ReadLine()).Contains("Now listening on: ")) { }
        api = line[line.IndexOf("http")..].Trim();
        // The upload test compares the served document against these bytes byte for byte.
        File.WriteAllBytes(photo, [137, 80, 78, 71, 1, 2, 3]);
    }

    public void Dispose()
    {
        // The server gets no graceful shutdown, and its in-memory profile changes are lost with
        // it.
        server.Kill();
        File.Delete(photo);
    }

    /// <summary>
    /// Reads a profile straight from the server, without going through the app, to check what an
    /// upload stored.
    /// </summary>
    JObject Profile(string registration) => JObject.Parse(new HttpClient()
        .GetStringAsync($"{api}/api/StudentProfileApi/GetStudentProfile?StudentId={registration}").Result);

    /// <summary>
    /// The cast assumes the page gave the image a UriImageSource.
    /// </summary>
    string ProfileImage() => ((UriImageSource)phone.Top().FindByName<Image>("profileImage").Source).Uri.OriginalString;

    /// <summary>
    /// Each Answer settles the phone before the next, so the gallery prompt is open when the path
    /// is typed.
    /// </summary>
    void PickAadharFromGallery()
    {
        phone.Tap("btnUploadAadhar");
        phone.Answer("Choose from Gallery");
        phone.Answer(photo);
    }

    [Fact]
    public void ProfileLoadsAndShowsTheStudent()
    {
        phone.Start(api, "REG1001");

        var screen = phone.Screen();
        Assert.Contains("lblStudentName: Asha Rao", screen);
        Assert.DoesNotContain("Sibling", screen);
        Assert.Contains("lblRegNo: Reg No: REG1001", screen);
        Assert.Contains("lblDOBDate: 03/04/2010", screen);
        Assert.Contains("pickerDOB: 03/04/2010", screen);
        Assert.Contains("lblAadharNumber: 1111 2222 3333", screen);
        Assert.Contains("lblDOBProofType: Birth Certificate", screen);
        Assert.Contains("lblCertificateType: Marks Sheet", screen);
        // Before any upload, nothing reading View may be on screen.
        Assert.DoesNotContain("View", screen);
        Assert.Equal((string)Profile("REG1001")["StuPic"], ProfileImage());
    }

    [Fact]
    public void UnknownRegistrationShowsTheLoadError()
    {
        phone.Start(api, "REG9999");

        // For an unknown registration the server answers 404, so GetUserProfile throws and the
        // page must show the failure text.
        Assert.Contains("lblErrorMessage: Failed to load profile: ", phone.Screen());
    }

    [Fact]
    public void SectionHeadersHideAndShowTheirSections()
    {
        phone.Start(api, "REG1001");

        // Each tuple names a header to tap, its icon's x:Name and an element inside its section.
        foreach (var (header, icon, content) in new[] {
            ("Basic Details", "basicDetailsIcon", "entryFatherName"),
            ("Address Details", "addressDetailsIcon", "editorAddress"),
            ("Document Details", "documentDetailsIcon", "lblAadharNumber") })
        {
            phone.Tap(header);
            // The first tap must change the icon glyph and drop the content from the visible tree;
            // the second tap must restore both.
            Assert.Contains($"{icon}: \uF054", phone.Screen());
            Assert.DoesNotContain(content, phone.Screen());
            phone.Tap(header);
            Assert.Contains($"{icon}: \uF078", phone.Screen());
            Assert.Contains(content, phone.Screen());
        }
    }

    [Fact]
    public void PickedDocumentUploadsAfterConsent()
    {
        phone.Start(api, "REG1001");
        PickAadharFromGallery();
        Assert.Contains("imgAadharThumbnail", phone.Screen());

        phone.Tap("Save");
        Assert.Contains("Confirm", phone.Screen());
        // Subtracting a second allows for the file name's timestamp being cut to whole seconds.
        var before = DateTime.Now.AddSeconds(-1);
        phone.Tap("Confirm");

        var url = (string)Profile("REG1001")["AADHARURL"];
        var name = Path.GetFileNameWithoutExtension(url);
        Assert.Equal(".png", Path.GetExtension(url));
        Assert.StartsWith("REG1001_Aadhar_", name);
        // The last 14 characters of the name hold the upload time, which must fall between the
        // Confirm tap and now.
        Assert.InRange(DateTime.ParseExact(name[^14..], "yyyyMMddHHmmss", null), before, DateTime.Now);
        Assert.Equal(File.ReadAllBytes(photo), new HttpClient().GetByteArrayAsync(url).Result);
        var screen = phone.Screen();
        Assert.Contains("Documents uploaded successfully.", screen);
        Assert.DoesNotContain("imgAadharThumbnail", screen);
        Assert.Contains("btnViewAadhar: View", screen);

        // Once the success message is dismissed, a second Save must find nothing pending.
        phone.Tap("OK");
        phone.Tap("Save");
        Assert.Contains("lblInfoMessage: No documents to upload", phone.Screen());
    }

    [Fact]
    public void TakePhotoWithoutCameraSaysSoAndCancelChangesNothing()
    {
        phone.Start(api, "REG1001");
        var screen = phone.Screen();

        phone.Tap("btnUploadAadhar");
        phone.Answer("Cancel");
        // Cancelling the sheet must leave the screen exactly as it was.
        Assert.Equal(screen, phone.Screen());

        phone.Tap("btnUploadAadhar");
        // Phone reports IsCaptureSupported as false, so the page must show the camera message.
        phone.Answer("Take Photo");
        Assert.Contains("lblInfoMessage: Camera is not available on this device", phone.Screen());
    }

    [Fact]
    public void RefusedUploadAndDismissedConsentKeepTheDocumentPending()
    {
        phone.Start(api, "REG1001");
        PickAadharFromGallery();

        phone.Tap("Save");
        phone.Tap("Cancel");
        // Both the Cancel button and a tap on the overlay must close the consent dialog without
        // uploading.
        Assert.DoesNotContain("Confirm", phone.Screen());
        phone.Tap("Save");
        phone.Tap("consentOverlay");
        Assert.DoesNotContain("Confirm", phone.Screen());

        // The server knows no student under this registration and refuses the upload.
        Session.Registration = "REG9999";
        phone.Tap("Save");
        phone.Tap("Confirm");
        var screen = phone.Screen();
        Assert.Contains("lblErrorMessage: Failed to upload documents. Please try again.", screen);
        // After the failed upload the picked document must stay on screen for another try.
        Assert.Contains("imgAadharThumbnail", screen);
    }

    [Fact]
    public void ViewOpensTheDocumentAndCloseReturns()
    {
        // Stores an Aadhar document through the server's own endpoint before the app starts, so
        // the profile loads with AADHARURL already set.
        var upload = new MultipartFormDataContent
        {
            { new StringContent("REG1001"), "StudentId" },
            { new ByteArrayContent(File.ReadAllBytes(photo)), "AadharDocument", "REG1001_Aadhar_20260101000000.png" },
        };
        new HttpClient().PostAsync($"{api}/api/StudentDocumentApi/UploadDocuments", upload).Wait();
        phone.Start(api, "REG1001");

        phone.Tap("btnViewAadhar");
        // The viewer is pushed modally, so Top returns it, and its WebView must point at the
        // stored address.
        var viewer = Assert.IsType<DocumentViewerPage>(phone.Top());
        Assert.Contains("lblTitle: Aadhar Document", phone.Screen());
        Assert.Equal((string)Profile("REG1001")["AADHARURL"], ((UrlWebViewSource)viewer.FindByName<WebView>("webView").Source).Url);

        phone.Tap("Close");
        // Once the modal stack is empty, Top falls back to the current tab's page.
        Assert.IsType<StudentProfilePage>(phone.Top());
    }

    [Fact]
    public void StaffTabOpensTheStaffHomePage()
    {
        phone.Start(api, "REG1001");

        // Switches to the Shell section titled Staff.
        phone.Tab("Staff");

        Assert.IsType<StaffHomePage>(phone.Top());
    }

    [Fact]
    public void DatesAndPhotoAddressesFollowTheirRules()
    {
        phone.Start(api, "REG1002");
        var screen = phone.Screen();
        Assert.Contains("lblDOBDate: 03/04/2010", screen);
        Assert.Contains("pickerDOB: 03/04/2010", screen);
        // For this student the page must append a ?v= query to the photo address.
        Assert.StartsWith($"{Profile("REG1002")["StuPic"]}?v=", ProfileImage());

        // Calling Start again sets the new registration and builds a new app and window on the
        // same Phone.
        phone.Start(api, "REG1003");
        // For REG1003 the date label must read Not recorded.
        Assert.Contains("lblDOBDate: Not recorded", phone.Screen());
        Assert.StartsWith($"{Profile("REG1003")["StuPic"]}?v=", ProfileImage());
    }
}
