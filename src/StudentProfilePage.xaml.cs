/*
 * Code-behind for a student profile page that loads the signed-in student's profile into labels,
 * entries and a date picker, and lets the user attach up to three document photos (Aadhar,
 * date-of-birth proof, marks sheet). Each upload tap stores the picked or captured photo in its
 * own field and shows a thumbnail. Save opens a consent overlay, and confirming it sends every
 * pending photo in one multipart POST. On success the pending fields are cleared and the profile
 * is loaded again, so the view buttons follow the new document URLs. Loader, error, info, consent
 * and success overlays are all toggled through IsVisible.
 */
using System.Net.Http.Headers;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using maui_welletia.Services.HomePage;
using maui_welletia.Models;
using UIMock.Models;

namespace UIMock;

public partial class StudentProfilePage : ContentPage
{
    /// <summary>
    /// Profile source used by LoadProfile; created here rather than passed in, so the page always
    /// talks to UserProfile.
    /// </summary>
    private readonly IUserProfile _userProfile = new UserProfile();
    /// <summary>
    /// Null until the first load returns a profile; ProcessSaveChanges and the three view handlers
    /// check it before use.
    /// </summary>
    private StuProfile _currentProfile;
    /// <summary>
    /// Pending photos, one per document kind. Null means nothing is waiting; a later pick of the
    /// same kind replaces the earlier one, and a successful upload resets all three to null.
    /// </summary>
    private FileResult _aadharDocument;
    private FileResult _dobDocument;
    private FileResult _marksSheetDocument;

    public StudentProfilePage()
    {
        InitializeComponent();
        // The returned task is not awaited, so the constructor finishes before data arrives;
        // LoadProfile catches its own exceptions and reports them on the error overlay.
        LoadProfile();
    }

    private async Task LoadProfile()
    {
        try
        {
            ShowLoader(true);
            // A null result leaves every control as it was and shows no error.
            _currentProfile = await _userProfile.GetUserProfile();

            if (_currentProfile != null)
            {
                // Set profile image with timestamp to prevent caching
                if (!string.IsNullOrEmpty(_currentProfile.StuPic))
                {
                    // The cache-busting query joins with '&' when the URL already holds a '?', and
                    // with '?' otherwise, so existing query parameters are kept.
                    string imageUrl = _currentProfile.StuPic;
                    
                    // Add timestamp unless it's a data URI
                    if (!imageUrl.StartsWith("data:"))
                    {
                        // Appending "v=" plus the current tick count to the query makes each load
                        // use a new URL, so a replaced photo at the same address is fetched again.
                        // A data URI must stay unchanged, because a query string would become part
                        // of its payload.
                        imageUrl = $"{imageUrl}{(imageUrl.Contains('?') ? '&' : '?')}v={DateTime.Now.Ticks}";
                    }
                    
                    // The string converts implicitly to an ImageSource.
                    profileImage.Source = imageUrl;
                }

                // Set student name and registration
                lblStudentName.Text = _currentProfile.CandidateName?.Replace("( Sibling )", "");
                // A null RegNo interpolates as empty, giving just "Reg No: ".
                lblRegNo.Text = $"Reg No: {_currentProfile.RegNo}";

                // Load basic details
                entryStudentName.Text = _currentProfile.CandidateName?.Replace("( Sibling )", "");

                // Handle DOB parsing more robustly
                if (!string.IsNullOrEmpty(_currentProfile.DOB))
                {
                    // Try different date formats
                    DateTime parsedDate;
                    // Formats are tried in order, so an ambiguous "03/04/2010" matches
                    // "dd/MM/yyyy" first and becomes 3 April; if none matches, the
                    // culture-dependent TryParse below gets a turn.
                    string[] dateFormats = { 
                        "yyyy-MM-dd", 
                        "dd/MM/yyyy", 
                        "MM/dd/yyyy", 
                        "dd-MM-yyyy", 
                        "yyyy/MM/dd",
                        "M/d/yyyy",
                        "d/M/yyyy"
                    };
                    
                    if (DateTime.TryParseExact(_currentProfile.DOB, dateFormats, 
                        System.Globalization.CultureInfo.InvariantCulture, 
                        System.Globalization.DateTimeStyles.None, out parsedDate))
                    {
                        pickerDOB.Date = parsedDate;
                    }
                    else if (DateTime.TryParse(_currentProfile.DOB, out parsedDate))
                    {
                        pickerDOB.Date = parsedDate;
                    }
                    // If we can't parse it, leave the picker at its current date
                }

                // These fields are copied as-is; null values simply clear the controls.
                entryFatherName.Text = _currentProfile.FatherName;
                entryMotherName.Text = _currentProfile.MotherName;
                entryFatherContact.Text = _currentProfile.FatherMobileNo;
                entryGender.Text = _currentProfile.Gender;
                entryCaste.Text = _currentProfile.Caste;
                editorAddress.Text = _currentProfile.Address;

                // Load document details
                var aadharNumber = !string.IsNullOrEmpty(_currentProfile.StudentAadharNo)
                    ? _currentProfile.StudentAadharNo
                    : !string.IsNullOrEmpty(_currentProfile.AadharNo)
                    ? _currentProfile.AadharNo
                    : _currentProfile.AadharNumber;
                // The number comes from StudentAadharNo, then AadharNo, then AadharNumber, taking
                // the first non-empty one; if all three are empty a masked placeholder is shown.
                lblAadharNumber.Text = !string.IsNullOrEmpty(aadharNumber) ? aadharNumber : "XXXX XXXX XXXX";
                lblDOBProofType.Text = !string.IsNullOrEmpty(_currentProfile.DOBProofType) ? _currentProfile.DOBProofType : "Birth Certificate";

                // Set DOB Date with proper parsing
                if (!string.IsNullOrEmpty(_currentProfile.DOB))
                {
                    // Try to parse and format the date properly
                    DateTime dobDate;
                    // Same formats in the same order as the picker block above, so the picker and
                    // this label read the DOB the same way.
                    string[] dateFormats = { 
                        "yyyy-MM-dd", 
                        "dd/MM/yyyy", 
                        "MM/dd/yyyy", 
                        "dd-MM-yyyy", 
                        "yyyy/MM/dd",
                        "M/d/yyyy",
                        "d/M/yyyy"
                    };
                    
                    if (DateTime.TryParseExact(_currentProfile.DOB, dateFormats, 
                        System.Globalization.CultureInfo.InvariantCulture, 
                        System.Globalization.DateTimeStyles.None, out dobDate))
                    {
                        // A parsed "2010-04-03" shows as "03/04/2010"; the '/' in the output
                        // pattern is the current culture's date separator.
                        lblDOBDate.Text = dobDate.ToString("dd/MM/yyyy");
                    }
                    else if (DateTime.TryParse(_currentProfile.DOB, out dobDate))
                    {
                        lblDOBDate.Text = dobDate.ToString("dd/MM/yyyy");
                    }
                    else
                    {
                        // Unparseable text is shown raw, while the picker keeps its previous date.
                        lblDOBDate.Text = _currentProfile.DOB; // Show as-is if we can't parse
                    }
                }
                else
                {
                    lblDOBDate.Text = "Not specified";
                }
                lblCertificateType.Text = !string.IsNullOrEmpty(_currentProfile.CertificateType) ? _currentProfile.CertificateType : "Marks Sheet";

                // Show document buttons if URLs are available
                btnViewAadhar.IsVisible = !string.IsNullOrEmpty(_currentProfile.AADHARURL);
                // Each view button, like the Aadhar one above, is shown only when its URL is
                // non-empty, and each view handler checks the same URL again before opening it.
                btnViewDOBProof.IsVisible = !string.IsNullOrEmpty(_currentProfile.DOBurl);
                btnViewMarksSheet.IsVisible = !string.IsNullOrEmpty(_currentProfile.MarksSheetUrl);
            }
        }
        catch (Exception ex)
        {
            // The loader still hides in finally, and controls keep whatever values were set before
            // the exception.
            ShowErrorOverlay($"Failed to load profile: {ex.Message}");
        }
        finally
        {
            ShowLoader(false);
        }
    }

    private void OnBasicDetailsTapped(object sender, TappedEventArgs e)
    {
        // Each section header toggles its content and swaps the header glyph, with one glyph for
        // expanded and another for collapsed; the other two handlers follow the same pattern.
        basicDetailsContent.IsVisible = !basicDetailsContent.IsVisible;
        basicDetailsIcon.Text = basicDetailsContent.IsVisible ? "\uF078" : "\uF054";
    }

    private void OnAddressDetailsTapped(object sender, TappedEventArgs e)
    {
        addressDetailsContent.IsVisible = !addressDetailsContent.IsVisible;
        addressDetailsIcon.Text = addressDetailsContent.IsVisible ? "\uF078" : "\uF054";
    }

    private void OnDocumentDetailsTapped(object sender, TappedEventArgs e)
    {
        documentDetailsContent.IsVisible = !documentDetailsContent.IsVisible;
        documentDetailsIcon.Text = documentDetailsContent.IsVisible ? "\uF078" : "\uF054";
    }

    /// <summary>
    /// Only pending photos decide whether consent is asked for; edited entries do not count, and
    /// with no photos the user only sees an info message.
    /// </summary>
    private void OnSaveClicked(object sender, EventArgs e)
    {
        // Check if there are documents to upload
        if (_aadharDocument != null || _dobDocument != null || _marksSheetDocument != null)
        {
            // Show consent overlay
            consentOverlay.IsVisible = true;
        }
        else
        {
            ShowInfoOverlay("No documents to upload");
        }
    }

    private void OnConsentCancel(object sender, EventArgs e)
    {
        // Cancelling leaves the pending photos in place, so Save can be tried again.
        consentOverlay.IsVisible = false;
    }

    private async void OnConsentConfirm(object sender, EventArgs e)
    {
        // The consent overlay is hidden before the save starts, so it does not sit over the
        // loader.
        consentOverlay.IsVisible = false;
        await ProcessSaveChanges();
    }

    /// <summary>
    /// Tapping outside the consent box acts like Cancel.
    /// </summary>
    private void OnConsentOverlayDismiss(object sender, TappedEventArgs e)
    {
        consentOverlay.IsVisible = false;
    }

    /// <summary>
    /// Runs only after consent. An unloaded profile stops here with an error; the finally block
    /// still hides the loader on that early return.
    /// </summary>
    private async Task ProcessSaveChanges()
    {
        try
        {
            ShowLoader(true);

            if (_currentProfile == null)
            {
                ShowErrorOverlay("Profile data not loaded");
                return;
            }

            // Upload documents if they were captured
            if (_aadharDocument != null || _dobDocument != null || _marksSheetDocument != null)
            {
                // False covers every failure inside UploadDocuments, which swallows its own
                // exceptions; the pending photos are kept so a retry sends them again.
                var uploadSuccess = await UploadDocuments();
                if (uploadSuccess)
                {
                    // Reload profile to get updated image and data
                    await LoadProfile();
                    // LoadProfile hides the loader in its own finally before this overlay appears.
                    successOverlay.IsVisible = true;
                }
                else
                {
                    ShowErrorOverlay("Failed to upload documents. Please try again.");
                }
            }
        }
        catch (Exception ex)
        {
            ShowErrorOverlay($"Failed to save: {ex.Message}");
        }
        finally
        {
            ShowLoader(false);
        }
    }

    private void ShowLoader(bool show)
    {
        // A single shared overlay, so nested calls such as ProcessSaveChanges calling LoadProfile
        // hide it as soon as the first one finishes.
        LoaderOverlay.IsVisible = show;
    }

    // Document capture methods
    private async void OnUploadAadharTapped(object sender, TappedEventArgs e)
    {
        try
        {
            // DisplayActionSheet returns the chosen button text, "Cancel", or null when dismissed;
            // only the two option strings lead to any action.
            var result = await DisplayActionSheet("Upload Aadhar Document", "Cancel", null, "Take Photo", "Choose from Gallery");
            
            if (result == "Take Photo")
            {
                // Without camera support only an info message is shown and no picker opens.
                if (MediaPicker.Default.IsCaptureSupported)
                {
                    var photo = await MediaPicker.Default.CapturePhotoAsync();
                    // A cancelled capture gives null and leaves any earlier pending photo
                    // untouched.
                    if (photo != null)
                    {
                        // Stored before the thumbnail is built, so a thumbnail failure still
                        // leaves the photo pending for upload.
                        _aadharDocument = photo;
                        await DisplayThumbnail(photo, imgAadharThumbnail, aadharThumbnailContainer);
                    }
                }
                else
                {
                    ShowInfoOverlay("Camera is not available on this device");
                }
            }
            else if (result == "Choose from Gallery")
            {
                // Gallery picks follow the same path as camera captures.
                var photo = await MediaPicker.Default.PickPhotoAsync();
                if (photo != null)
                {
                    _aadharDocument = photo;
                    await DisplayThumbnail(photo, imgAadharThumbnail, aadharThumbnailContainer);
                }
            }
        }
        catch (Exception ex)
        {
            ShowErrorOverlay($"Failed to capture document: {ex.Message}");
        }
    }

    private async void OnViewAadharTapped(object sender, TappedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_currentProfile?.AADHARURL))
        {
            try
            {
                // The stored URL and a title go to a new modal page; a failed push is reported on
                // the error overlay instead of crashing the async void handler.
                var pdfViewerPage = new DocumentViewerPage(_currentProfile.AADHARURL, "Aadhar Document");
                await Navigation.PushModalAsync(pdfViewerPage);
            }
            catch (Exception ex)
            {
                ShowErrorOverlay($"Failed to open document: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same flow as the Aadhar handler, but the result goes to _dobDocument and the DOB thumbnail.
    /// </summary>
    private async void OnUploadDOBProofTapped(object sender, TappedEventArgs e)
    {
        try
        {
            var result = await DisplayActionSheet("Upload DOB Proof Document", "Cancel", null, "Take Photo", "Choose from Gallery");
            
            if (result == "Take Photo")
            {
                if (MediaPicker.Default.IsCaptureSupported)
                {
                    var photo = await MediaPicker.Default.CapturePhotoAsync();
                    if (photo != null)
                    {
                        _dobDocument = photo;
                        await DisplayThumbnail(photo, imgDOBThumbnail, dobThumbnailContainer);
                    }
                }
                else
                {
                    ShowInfoOverlay("Camera is not available on this device");
                }
            }
            else if (result == "Choose from Gallery")
            {
                var photo = await MediaPicker.Default.PickPhotoAsync();
                if (photo != null)
                {
                    _dobDocument = photo;
                    await DisplayThumbnail(photo, imgDOBThumbnail, dobThumbnailContainer);
                }
            }
        }
        catch (Exception ex)
        {
            ShowErrorOverlay($"Failed to capture document: {ex.Message}");
        }
    }

    private async void OnViewDOBProofTapped(object sender, TappedEventArgs e)
    {
        // Does nothing when no profile is loaded or the DOB proof URL is empty.
        if (!string.IsNullOrEmpty(_currentProfile?.DOBurl))
        {
            try
            {
                var pdfViewerPage = new DocumentViewerPage(_currentProfile.DOBurl, "DOB Proof Document");
                await Navigation.PushModalAsync(pdfViewerPage);
            }
            catch (Exception ex)
            {
                ShowErrorOverlay($"Failed to open document: {ex.Message}");
            }
        }
    }

    private async Task DisplayThumbnail(FileResult photo, Image thumbnailImage, Border container)
    {
        try
        {
            // Use stream-based approach for better reliability
            using var stream = await photo.OpenReadAsync();
            // The bytes are copied to memory because the file stream is disposed when this method
            // returns, while the image source may read later.
            var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            // The factory hands out a new stream over the photo's bytes on every call.
            thumbnailImage.Source = ImageSource.FromStream(() => new MemoryStream(memoryStream.ToArray()));
            // The container is shown only after the source is set; on failure it keeps its
            // previous visibility.
            container.IsVisible = true;
        }
        catch (Exception ex)
        {
            ShowErrorOverlay($"Failed to display thumbnail: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds one multipart request holding only the pending photos. It returns true only for a 2xx
    /// response whose JSON has a true "success", or whose body cannot be parsed; any other outcome,
    /// including exceptions, returns false and keeps the pending photos.
    /// </summary>
    private async Task<bool> UploadDocuments()
    {
        try
        {
            // With nothing pending it reports success without sending a request.
            if (_aadharDocument == null && _dobDocument == null && _marksSheetDocument == null)
                return true;

            // A new client for each upload, disposed when the request finishes.
            using (var client = new HttpClient())
            {
                using var content = new MultipartFormDataContent();
                
                // Add StudentId
                if (!string.IsNullOrEmpty(Session.Registration))
                {
                    // When Registration is empty the StudentId part is left out and the file names
                    // below start with "_".
                    content.Add(new StringContent(Session.Registration), "StudentId");
                }

                // Add documents
                if (_aadharDocument != null)
                {
                    // Each part reads straight from the picked file, and is named after its form
                    // field.
                    var stream = await _aadharDocument.OpenReadAsync();
                    var streamContent = new StreamContent(stream);
                    
                    // Send current timestamp (format: YYYYMMDDHHmmss)
                    var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    
                    // Use format: RegNo_Aadhar_YYYYMMDDHHmmss
                    var newFileName = $"{Session.Registration}_Aadhar_{timestamp}{Path.GetExtension(_aadharDocument.FileName)}";
                    // With registration "R1" and a picked "scan.jpg" the name is "R1_Aadhar_" plus
                    // the yyyyMMddHHmmss stamp plus ".jpg"; a file with no extension gets none.
                    content.Add(streamContent, "AadharDocument", newFileName);
                }

                // Each part takes its own timestamp, so parts built across a second boundary can
                // carry different stamps.
                if (_dobDocument != null)
                {
                    var stream = await _dobDocument.OpenReadAsync();
                    var streamContent = new StreamContent(stream);
                    
                    // Send current timestamp (format: YYYYMMDDHHmmss)
                    var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    
                    // Use format: RegNo_DOB_YYYYMMDDHHmmss
                    var newFileName = $"{Session.Registration}_DOB_{timestamp}{Path.GetExtension(_dobDocument.FileName)}";
                    content.Add(streamContent, "DOBDocument", newFileName);
                }

                // The marks sheet part follows the same naming pattern under the field
                // "MarksSheetDocument".
                if (_marksSheetDocument != null)
                {
                    var stream = await _marksSheetDocument.OpenReadAsync();
                    var streamContent = new StreamContent(stream);
                    
                    // Send current timestamp (format: YYYYMMDDHHmmss)
                    var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                    
                    // Use format: RegNo_MarksSheet_YYYYMMDDHHmmss
                    var newFileName = $"{Session.Registration}_MarksSheet_{timestamp}{Path.GetExtension(_marksSheetDocument.FileName)}";
                    content.Add(streamContent, "MarksSheetDocument", newFileName);
                }

                // The endpoint path is appended to Session.ApiBaseUrl, so the base URL must not
                // end in a slash for the path to stay single-slashed.
                var response = await client.PostAsync($"{Session.ApiBaseUrl}/api/StudentDocumentApi/UploadDocuments", content);
                
                // The body is read before the status check but is only inspected for 2xx
                // responses.
                var responseContent = await response.Content.ReadAsStringAsync();
                
                // Check if the response indicates success
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // A JSON object body yields a dynamic JObject; an empty body yields null,
                        // which leads to the false branch below.
                        var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(responseContent);
                        // {"success":true} gives true; a missing or false "success" gives false
                        // through the null-coalescing default.
                        if ((bool?)jsonResponse?.success ?? false)
                        {
                            // Clearing the fields and hiding the thumbnails means the next Save
                            // sees nothing pending.
                            _aadharDocument = null;
                            _dobDocument = null;
                            _marksSheetDocument = null;
                            aadharThumbnailContainer.IsVisible = false;
                            dobThumbnailContainer.IsVisible = false;
                            marksSheetThumbnailContainer.IsVisible = false;
                            return true;
                        }
                        else
                        {
                            // A body such as {"success":false,"message":"x"} lands here and
                            // returns false.
                            string message = jsonResponse?.message ?? "Unknown error";
                            return false;
                        }
                    }
                    catch
                    {
                        // If we can't parse the response, assume success for 200 status
                        _aadharDocument = null;
                        // Any 2xx body that fails to parse or to convert, such as plain text, is
                        // handled like a confirmed success and clears the same state.
                        _dobDocument = null;
                        _marksSheetDocument = null;
                        aadharThumbnailContainer.IsVisible = false;
                        dobThumbnailContainer.IsVisible = false;
                        marksSheetThumbnailContainer.IsVisible = false;
                        return true;
                    }
                }
                else
                {
                    // Non-2xx responses return false and keep the pending photos for a retry.
                    return false;
                }
            }
        }
        catch (Exception)
        {
            // Network and file-read exceptions also end as false, without a message of their own.
            return false;
        }
    }

    // Marks Sheet capture methods
    private async void OnUploadMarksSheetTapped(object sender, TappedEventArgs e)
    {
        // Same flow as the Aadhar handler, but the result goes to _marksSheetDocument and the
        // marks sheet thumbnail.
        try
        {
            var result = await DisplayActionSheet("Upload Marks Sheet", "Cancel", null, "Take Photo", "Choose from Gallery");
            
            if (result == "Take Photo")
            {
                if (MediaPicker.Default.IsCaptureSupported)
                {
                    var photo = await MediaPicker.Default.CapturePhotoAsync();
                    if (photo != null)
                    {
                        _marksSheetDocument = photo;
                        await DisplayThumbnail(photo, imgMarksSheetThumbnail, marksSheetThumbnailContainer);
                    }
                }
                else
                {
                    ShowInfoOverlay("Camera is not available on this device");
                }
            }
            else if (result == "Choose from Gallery")
            {
                var photo = await MediaPicker.Default.PickPhotoAsync();
                if (photo != null)
                {
                    _marksSheetDocument = photo;
                    await DisplayThumbnail(photo, imgMarksSheetThumbnail, marksSheetThumbnailContainer);
                }
            }
        }
        catch (Exception ex)
        {
            ShowErrorOverlay($"Failed to capture document: {ex.Message}");
        }
    }

    private async void OnViewMarksSheetTapped(object sender, TappedEventArgs e)
    {
        // Does nothing unless a profile with a non-empty marks sheet URL is loaded.
        if (!string.IsNullOrEmpty(_currentProfile?.MarksSheetUrl))
        {
            try
            {
                var pdfViewerPage = new DocumentViewerPage(_currentProfile.MarksSheetUrl, "Marks Sheet");
                await Navigation.PushModalAsync(pdfViewerPage);
            }
            catch (Exception ex)
            {
                ShowErrorOverlay($"Failed to open document: {ex.Message}");
            }
        }
    }

    // Error and Info Overlay Methods
    private void ShowErrorOverlay(string message)
    {
        // A second error replaces the text of the first, since there is only one label and one
        // overlay.
        lblErrorMessage.Text = message;
        errorOverlay.IsVisible = true;
    }

    private void OnErrorOverlayDismiss(object sender, EventArgs e)
    {
        errorOverlay.IsVisible = false;
    }

    /// <summary>
    /// Works like ShowErrorOverlay, but on a separate overlay, so an info message and an error can
    /// be visible together.
    /// </summary>
    private void ShowInfoOverlay(string message)
    {
        lblInfoMessage.Text = message;
        infoOverlay.IsVisible = true;
    }

    private void OnInfoOverlayDismiss(object sender, EventArgs e)
    {
        infoOverlay.IsVisible = false;
    }

    // Success Overlay Methods
    private void OnSuccessOverlayDismiss(object sender, EventArgs e)
    {
        // The success overlay is shown only by ProcessSaveChanges and stays up until this handler
        // hides it.
        successOverlay.IsVisible = false;
    }
} 
