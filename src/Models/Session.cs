namespace UIMock.Models;

public static class Session
{
    // The signed-in student's registration number; sign-in sets it.
    public static string Registration { get; set; }

    // The school API's base address.
    public static string ApiBaseUrl { get; set; } = "https://school.example";
}
