/*
 * Plain data holder that Newtonsoft.Json fills from the profile endpoint's response. Every field
 * is a string, so a field the JSON lacks stays null and dates such as DOB arrive unparsed.
 */
namespace maui_welletia.Models;

// A student's profile as the school's API sends it; the JSON carries the same names.
public class StuProfile
{
    public string StuPic { get; set; }
    public string CandidateName { get; set; }
    public string RegNo { get; set; }
    public string DOB { get; set; }
    public string FatherName { get; set; }
    public string MotherName { get; set; }
    public string FatherMobileNo { get; set; }
    public string Gender { get; set; }
    public string Caste { get; set; }
    public string Address { get; set; }
    public string StudentAadharNo { get; set; }
    public string AadharNo { get; set; }
    public string AadharNumber { get; set; }
    public string DOBProofType { get; set; }
    public string CertificateType { get; set; }
    public string AADHARURL { get; set; }
    public string DOBurl { get; set; }
    public string MarksSheetUrl { get; set; }
}
