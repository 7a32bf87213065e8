/*
 * Fetches the signed-in student's profile from the school API and deserializes the JSON body into
 * StuProfile, whose property names it must match.
 */
using maui_welletia.Models;
using Newtonsoft.Json;
using UIMock.Models;

namespace maui_welletia.Services.HomePage;

public interface IUserProfile
{
    Task<StuProfile> GetUserProfile();
}

public class UserProfile : IUserProfile
{
    // Reads the signed-in student's profile; a status that is not a success throws.
    public async Task<StuProfile> GetUserProfile()
    {
        using var client = new HttpClient();
        // Session must be set before the call, since EscapeDataString throws on a null
        // registration.
        var response = await client.GetAsync($"{Session.ApiBaseUrl}/api/StudentProfileApi/GetStudentProfile?StudentId={Uri.EscapeDataString(Session.Registration)}");
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<StuProfile>(await response.Content.ReadAsStringAsync());
    }
}
