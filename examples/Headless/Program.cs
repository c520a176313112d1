// Plays the phone's part: starts the app as MainApplication does, on stubs/Android, prints what
// the screen shows and takes the user's touches as typed commands.
using Android.Headless;

var phone = Phone.Start(CYMEVIK.MauiProgram.CreateMauiApp);
Console.WriteLine(phone.Screen());
Console.WriteLine("Команды: show, tap X, type X ТЕКСТ, toggle X, pick ТЕКСТ, pull, menu ПУНКТ, back, wait СЕКУНДЫ, quit");
// Reading ends at end of input, when ReadLine returns null.
while (Console.ReadLine() is { } line)
{
    // Only the first space splits: "type SerialEntry AB 12" gives command "type" and argument
    // "SerialEntry AB 12", which the type case splits once more into target "SerialEntry" and text
    // "AB 12".
    var parts = line.Trim().Split(' ', 2);
    var argument = parts.Length > 1 ? parts[1].Trim() : "";
    try
    {
        switch (parts[0])
        {
            // An empty line, like an unknown command, skips printing the screen again.
            case "": continue;
            case "show": phone.Settle(); break;
            case "tap": phone.Tap(argument); break;
            case "type":
                var typed = argument.Split(' ', 2);
                phone.Type(typed[0], typed.Length > 1 ? typed[1] : "");
                break;
            case "toggle": phone.Toggle(argument); break;
            case "pick": phone.Pick(argument); break;
            case "pull": phone.Pull(); break;
            case "menu": phone.Menu(argument); break;
            case "back":
                if (!phone.Back())
                {
                    Console.WriteLine("(приложение закрыто)");
                    return;
                }
                break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(argument, System.Globalization.CultureInfo.InvariantCulture))); break;
            case "quit": return;
            default: Console.WriteLine("Неизвестная команда: " + parts[0]); continue;
        }
    }
    catch (ArgumentException e)
    {
        // The phone throws ArgumentException when nothing on the screen matches the target; its
        // message is shown and the loop goes on.
        Console.WriteLine(e.Message);
    }
    Console.WriteLine("----");
    Console.WriteLine(phone.Screen());
}
