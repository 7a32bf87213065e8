// Stands in for the phone: starts the app as its platform would, with the address of the
// school's API and the signed-in student's registration, and lets a person use its pages by
// typing. Usage: PhoneHost <api base address> <registration>
using PhoneHost;

var phone = new Phone();
phone.Start(args[0], args[1]);
string shown = null;
while (true)
{
    if (phone.Prompt != null)
    {
        Console.WriteLine(phone.Prompt);
        phone.Answer(Console.ReadLine());
        continue;
    }
    var screen = phone.Screen();
    if (screen != shown)
        Console.WriteLine($"----\n{shown = screen}");
    var command = Console.ReadLine()?.Trim();
    if (command is null or "quit")
        break;
    try
    {
        if (command.StartsWith("tap "))
            phone.Tap(command[4..]);
        else if (command.StartsWith("tab "))
            phone.Tab(command[4..]);
        else
            Console.WriteLine("Commands: tap <x:Name or shown text>, tab <title>, quit");
    }
    catch (ArgumentException e)
    {
        Console.WriteLine(e.Message);
    }
}
