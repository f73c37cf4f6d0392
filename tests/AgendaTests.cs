/*
 * Drives Agenda end to end against the in-memory calendar. Each test signs in through a dialog
 * that UserCloses shuts, then creates events, lists them and checks selection, paging, updates and
 * deletions through Agenda's getters. The paging tests expect pages of 50 events, with positions
 * counted across pages. Helpers write event times as escaped strings with the colon as %3a, and
 * the getters are expected to return them in that same form.
 */
using System;
using System.Linq;
using GoogleAgendaInterface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test connects to a calendar of its own on the stand-in; the sign-in dialog is closed
    /// as a user would.
    /// </summary>
    public class AgendaTests
    {
        private readonly Agenda agenda = new Agenda();

        private void Connect(string dateMin = null, string dateMax = null)
        {
            // A fresh Guid as the calendar id gives each test an empty calendar, because the
            // in-memory calendars are kept per id for the whole process. The Connect result is
            // dropped: the first test expects false once the dialog is closed, yet the other tests
            // still create and read events afterwards.
            UserCloses.Dialogs(() => agenda.Connect(Guid.NewGuid().ToString(), "me@example.com", "client", "secret", "", dateMin, dateMax), out _);
        }

        private string Create(int day, string summary)
        {
            // Each event runs from 10:00 to 11:00 on the given December day, padded to two digits.
            // For example, Create(5, ...) gives 2026-12-05T10%3a00%3a00 to
            // 2026-12-05T11%3a00%3a00.
            return agenda.CreateEvent(summary, "Office", "About " + summary, "2026-12-" + day.ToString("00") + "T10%3a00%3a00", "2026-12-" + day.ToString("00") + "T11%3a00%3a00");
        }

        /// <summary>
        /// Creates events E01 to E{count}, all on one day, and lists them.
        /// </summary>
        private string[] CreateEvents(int count)
        {
            // All events share day 14, so any window keeps them together, and the tests expect
            // creation order: E01 is ids[0] and E50 is ids[49].
            string[] ids = Enumerable.Range(1, count).Select(n => Create(14, "E" + n.ToString("00"))).ToArray();
            agenda.EventList();
            return ids;
        }

        [Fact]
        public void ConnectShowsTheSignInDialogAndFailsWhenItIsClosed()
        {
            // The value Connect returns is kept here, and the single dialog closed must be the
            // sign-in Browser form.
            bool connected = UserCloses.Dialogs(() => agenda.Connect("calendar", "me@example.com", "client", "secret", "", null, null), out var closed);
            Assert.False(connected);
            Assert.IsType<Browser>(Assert.Single(closed));
            Assert.False(agenda.isConnected());
        }

        [Fact]
        public void CreatedEventIsReadBack()
        {
            Connect();
            string id = Create(14, "Meeting");
            Assert.True(agenda.GetEvent(id));
            Assert.Equal(id, agenda.GetEventId());
            Assert.Equal("Meeting", agenda.GetSummary());
            Assert.Equal("Office", agenda.GetLocation());
            Assert.Equal("About Meeting", agenda.GetDescription());
            Assert.Equal("2026-12-14T10%3a00%3a00", agenda.GetStart());
            Assert.Equal("2026-12-14T11%3a00%3a00", agenda.GetEnd());
            // Expected to be non-empty because the calendar stamps each stored event with its
            // update time.
            Assert.NotEqual("", agenda.GetLastEdit());
        }

        [Fact]
        public void GettersGiveEmptyStringsWithNothingSelected()
        {
            Connect();
            // Before any GetEvent or listing nothing is selected, and the getters are expected to
            // give "" rather than throw.
            Assert.Equal("", agenda.GetEventId());
            Assert.Equal("", agenda.GetSummary());
            Assert.Equal("", agenda.GetStart());
            // A location created as null is expected to read back as "".
            agenda.GetEvent(agenda.CreateEvent("Untitled", null, null, "2026-12-14T10%3a00%3a00", "2026-12-14T11%3a00%3a00"));
            Assert.Equal("", agenda.GetLocation());
        }

        [Fact]
        public void UpdateChangesOnlyTheGivenFields()
        {
            Connect();
            Create(14, "First");
            string id = Create(15, "Second");
            agenda.EventList();
            agenda.GoTo(2);
            // GoTo(2) first selects the event being updated. A start of "" and a null location and
            // description keep their stored values, so only the summary and end change.
            Assert.True(agenda.UpdateEvent(id, "Changed", null, null, "", "2026-12-15T12%3a00%3a00"));
            Assert.Equal("Changed", agenda.GetSummary());
            Assert.Equal("Office", agenda.GetLocation());
            Assert.Equal("2026-12-15T10%3a00%3a00", agenda.GetStart());
            Assert.Equal("2026-12-15T12%3a00%3a00", agenda.GetEnd());
            // With every field null the update still succeeds and changes nothing, so the end set
            // above stays at 12:00.
            Assert.True(agenda.UpdateEvent(id, null, null, null, null, null));
            Assert.Equal("2026-12-15T10%3a00%3a00", agenda.GetStart());
            Assert.Equal("2026-12-15T12%3a00%3a00", agenda.GetEnd());
        }

        [Fact]
        public void DeleteEventIdRemovesTheEvent()
        {
            Connect();
            string id = Create(14, "Gone");
            Create(15, "Kept");
            agenda.DeleteEventId(id);
            agenda.EventList();
            Assert.Equal(1, agenda.NbEvent());
            // The calendar's Get throws a WebException (404) for an id it no longer holds, so
            // reading the deleted event fails.
            Assert.ThrowsAny<Exception>(() => agenda.GetEvent(id));
        }

        [Fact]
        public void DeleteActualEventSelectsTheNextOne()
        {
            Connect();
            Create(14, "First");
            Create(15, "Second");
            Create(16, "Third");
            agenda.EventList();
            agenda.GoTo(2);
            // Deleting event 2 of 3 is expected to leave Third selected in that position and the
            // count at 2, without a new EventList.
            agenda.DeleteActualEvent();
            Assert.Equal("Third", agenda.GetSummary());
            Assert.Equal(2, agenda.NbEvent());
            // With the last one deleted, nothing is selected until the caller steps back.
            agenda.DeleteActualEvent();
            Assert.Equal("", agenda.GetSummary());
            Assert.Equal(1, agenda.BeforeEvent());
            Assert.Equal("First", agenda.GetSummary());
            agenda.DeleteActualEvent();
            Assert.Equal(0, agenda.NbEvent());
            // With the list empty, GoTo(0) has nothing to select and returns false.
            Assert.False(agenda.GoTo(0));
        }

        [Fact]
        public void DeletingTheLastEventAloneOnItsPageLeavesTheStepBackToIt()
        {
            Connect();
            // 51 events fill the first page of 50 and leave E51 alone on page 2.
            CreateEvents(51);
            agenda.GoTo(51);
            agenda.DeleteActualEvent();
            Assert.Equal("", agenda.GetSummary());
            // BeforeEvent steps back across the page boundary and returns 50, the index of E50 on
            // page 1.
            Assert.Equal(50, agenda.BeforeEvent());
            Assert.Equal("E50", agenda.GetSummary());
        }

        [Fact]
        public void EventListKeepsTheEventsBetweenTheDates()
        {
            // Worked window: events must end after 14 Dec 00:00 and start before 16 Dec 00:00.
            // Before ends on 13 Dec at 11:00 and After starts on 16 Dec at 10:00, so only the two
            // Inside events remain.
            Connect("2026-12-14T00%3a00%3a00", "2026-12-16T00%3a00%3a00");
            Create(13, "Before");
            Create(14, "Inside");
            Create(15, "Inside too");
            Create(16, "After");
            agenda.EventList();
            Assert.Equal(2, agenda.NbEvent());
            agenda.GoTo(1);
            Assert.Equal("Inside", agenda.GetSummary());
        }

        [Fact]
        public void EventsAreSteppedAcrossThePageBoundary()
        {
            Connect();
            CreateEvents(55);
            Assert.Equal(55, agenda.NbEvent());
            Assert.True(agenda.GoTo(50));
            // Event 50 is the last on page 1, so NextEvent moves to page 2 and returns 1, the
            // index there.
            Assert.Equal(1, agenda.NextEvent());
            Assert.Equal(2, agenda.nPage());
            Assert.Equal("E51", agenda.GetSummary());
            Assert.Equal(50, agenda.BeforeEvent());
            Assert.Equal(1, agenda.nPage());
            Assert.Equal("E50", agenda.GetSummary());
        }

        [Fact]
        public void PagesAndGoToMoveThroughTheList()
        {
            Connect();
            CreateEvents(55);
            Assert.False(agenda.BeforePage());
            Assert.True(agenda.NextPage());
            Assert.Equal(2, agenda.nPage());
            Assert.False(agenda.NextPage());
            Assert.True(agenda.BeforePage());
            Assert.Equal(1, agenda.nPage());
            // Position 53 is page 2, index 3 (53 = 50 + 3).
            Assert.True(agenda.GoTo(53));
            Assert.Equal(2, agenda.nPage());
            Assert.Equal(3, agenda.nIndex());
            Assert.Equal("E53", agenda.GetSummary());
            // GoTo(0) is out of range and returns false, yet E01 is expected to be selected.
            Assert.False(agenda.GoTo(0));
            Assert.Equal("E01", agenda.GetSummary());
        }

        [Fact]
        public void FindIdSearchesEveryEventOfTheFirstPage()
        {
            Connect();
            string[] ids = CreateEvents(55);
            Assert.True(agenda.FindId(ids[0]));
            Assert.Equal("E01", agenda.GetSummary());
            // ids[49] is the 50th event, the last on page 1, and is found at index 50.
            Assert.True(agenda.FindId(ids[49]));
            Assert.Equal(50, agenda.nIndex());
            Assert.Equal("E50", agenda.GetSummary());
            // ids[54] is E55 on page 2, outside the first page that FindId searches.
            Assert.False(agenda.FindId(ids[54]));
            Assert.False(agenda.FindId("unknown"));
            // FindId counts the first page only, so a later event is reached past that count.
            Assert.False(agenda.GoTo(53));
            Assert.Equal("E53", agenda.GetSummary());
        }

        [Fact]
        public void BrowserShowsTheInterface()
        {
            // Browser returns nothing, so the lambda returns 0 to give Dialogs a result type. The
            // one window closed must be the Interface form.
            UserCloses.Dialogs(() => { agenda.Browser(); return 0; }, out var closed);
            Assert.IsType<Interface>(Assert.Single(closed));
        }
    }
}
