// Calls GoogleAgendaInterface.Agenda the way a COM caller would.
// Usage: GoogleAgendaExample CALENDAR_ID DATE_MIN DATE_MAX, dates as 2026-12-01T00%3a00%3a00
using System;
using GoogleAgendaInterface;

class Program
{
    static void Main(string[] args)
    {
        var agenda = new Agenda();
        // The calendar id and the date window come from the command line. The other arguments are
        // fixed sample values.
        Console.WriteLine("Connected: {0}", agenda.Connect(args[0], "me@example.com", "CLIENT_ID", "CLIENT_SECRET", "", args[1], args[2]));
        agenda.CreateEvent("Breakfast", "Kitchen", "Coffee", "2026-12-14T08%3a00%3a00", "2026-12-14T09%3a00%3a00");
        agenda.CreateEvent("Meeting", "Office", "Weekly", "2026-12-15T10%3a00%3a00", "2026-12-15T11%3a00%3a00");
        agenda.CreateEvent("Dinner", "Home", "Friends", "2026-12-16T19%3a00%3a00", "2026-12-16T22%3a00%3a00");
        // EventList reloads the listing, so the three events just created are counted and can be
        // stepped through.
        agenda.EventList();
        Console.WriteLine("Events: {0}", agenda.NbEvent());
        agenda.GoTo(1);
        // NextEvent runs as the loop's step, after each printed event, and the count is read again
        // on each pass.
        for (int i = 0; i < agenda.NbEvent(); i++, agenda.NextEvent())
        {
            Console.WriteLine("{0}: {1} at {2}", agenda.nIndex(), agenda.GetSummary(), agenda.GetStart());
        }
        string id = agenda.GetEventId();
        // A null location and description and an empty end keep their stored values, as the tests
        // expect. Only the summary and start change.
        agenda.UpdateEvent(id, "Late dinner", null, null, "2026-12-16T21%3a00%3a00", "");
        Console.WriteLine("Updated: {0} at {1}", agenda.GetSummary(), agenda.GetStart());
        Console.WriteLine("Found {0}: {1}", id, agenda.FindId(id));
        agenda.DeleteEventId(id);
        agenda.EventList();
        Console.WriteLine("Events after delete: {0}", agenda.NbEvent());
    }
}
