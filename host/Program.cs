// The example host: does the system's part for the background tasks, and the maps app's one call
// into them. Its words are read in order; see README.md.
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Text.RegularExpressions;
using BackgroundTasks;
using StoreService;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.Foundation.Collections;
using Windows.Host;
using Windows.Storage;
using Windows.System.Profile;
using Windows.UI.Notifications;

// Bounds each task run and each app service reply.
var timeLimit = TimeSpan.FromSeconds(5);
Trace.Listeners.Add(new ConsoleTraceListener());
// Kept alive until the end, so the maps events keep printing.
using var listener = new MapsEventListener();
StoreServiceStandIn storeService = null;

foreach (string word in args)
{
    Console.WriteLine("> " + word);
    if (word.StartsWith("at:"))
    {
        string[] position = word.Substring(3).Split(',');
        // at:LAT,LON is parsed with the invariant culture, so a dot is the decimal separator on
        // any machine.
        SystemHost.MoveDevice(double.Parse(position[0], CultureInfo.InvariantCulture), double.Parse(position[1], CultureInfo.InvariantCulture));
    }
    else if (word == "demo")
    {
        RetailInfo.IsDemoModeEnabled = true;
    }
    else if (word.StartsWith("serve:"))
    {
        storeService = StoreServiceStandIn.Start(word.Substring(6));
        ApplicationData.Current.LocalSettings.Values["StoreServiceBaseAddress"] = storeService.BaseAddress;
    }
    else if (Regex.IsMatch(word, @"^[\w.]+="))
    {
        string name = word.Substring(0, word.IndexOf('='));
        string value = word.Substring(name.Length + 1);
        // "true" or "false", in any case, become bools, and anything else stays text;
        // AppLiveTileEnabled=true turns the live tile on.
        ApplicationData.Current.LocalSettings.Values[name] = bool.TryParse(value, out bool flag) ? flag : value;
    }
    else if (word == "register")
    {
        MapsBackgroundTaskRegistration.UpdateRegistration();
        foreach (var task in BackgroundTaskRegistration.AllTasks.Values)
        {
            Console.WriteLine("registered: {0} -> {1}, {2}", task.Name, task.TaskEntryPoint, task.Trigger);
        }
    }
    else
    {
        SystemTaskInstance instance;
        string[] parts = word.Split(':', 2);
        // The name is the text after the first colon, or else the last dot-separated part, so
        // "A.B.Task" gives "Task".
        string name = parts.Length > 1 ? parts[1] : parts[0].Substring(parts[0].LastIndexOf('.') + 1);
        if (name.Contains('?'))
        {
            // An app service connection named SERVICE gets one request with the message K=V&K=V.
            var connection = new AppServiceConnection();
            // The task is started first and not awaited, so it is running when the message below
            // is sent.
            var running = SystemHost.RunAsync(parts[0], parts[0].Substring(parts[0].LastIndexOf('.') + 1), new AppServiceTriggerDetails(name.Substring(0, name.IndexOf('?')), connection), timeLimit);
            var message = new ValueSet();
            foreach (string pair in name.Substring(name.IndexOf('?') + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each pair splits at its first '=', so "k=a=b" gives key k and value "a=b"; both
                // sides are URL-unescaped.
                message[Uri.UnescapeDataString(pair.Split('=')[0])] = Uri.UnescapeDataString(pair.Substring(pair.IndexOf('=') + 1));
            }

            var response = await connection.SendMessageAsync(message, timeLimit);
            Console.WriteLine(response == null ? "response: none" : "response: " + string.Join(", ", response.Select(pair => pair.Key + "=" + pair.Value)));
            // Awaited only after the reply, since the task has to be running to answer.
            instance = await running;
        }
        else if (word.Contains('.'))
        {
            // A word with a dot names an entry point that is run directly; a plain word goes to
            // FireAsync instead.
            instance = await SystemHost.RunAsync(parts[0], name, null, timeLimit);
        }
        else
        {
            instance = await SystemHost.FireAsync(word, timeLimit);
        }

        // Null means no task was run for this word.
        if (instance == null)
        {
            Console.WriteLine("{0}: not registered", word);
            continue;
        }

        // Shows whether the task had completed its deferral by the time control came back here.
        Console.WriteLine("{0}: deferral {1}", instance.Task.Name, instance.Completed.IsCompleted ? "completed" : "open");
        PrintTile();
    }
}

// Flushed so that buffered trace lines appear before exit.
Trace.Flush();
storeService?.Dispose();

static void PrintTile()
{
    var notifications = TileUpdater.Notifications;
    Console.WriteLine("tile: {0} notification(s)", notifications.Count);
    foreach (var notification in notifications)
    {
        Console.WriteLine("  [{0}] expires {1}: {2}", notification.Tag, notification.ExpirationTime, notification.Content.GetXml());
    }
}

sealed class MapsEventListener : EventListener
{
    protected override void OnEventSourceCreated(EventSource eventSource)
    {
        if (eventSource.Name == "Maps-BackgroundTasks")
        {
            EnableEvents(eventSource, EventLevel.Verbose);
        }
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        // Payload can be null for events without arguments, so an empty array is joined instead.
        Console.WriteLine("event: {0}({1})", eventData.EventName, string.Join(", ", eventData.Payload ?? []));
    }
}
