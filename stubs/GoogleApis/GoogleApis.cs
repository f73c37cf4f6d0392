// Stand-in for Google's client library, its sign-in and its Calendar service, which can't be had
// here. It holds only what GoogleAgendaInterface.Agenda calls. Sign-in gates nothing; the calendar
// keeps its events in memory, per calendar id, shared by the process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using DotNetOpenAuth.OAuth2;
using Google.Apis.Authentication;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util;

namespace DotNetOpenAuth.OAuth2
{
    public interface IAuthorizationState
    {
        IList<string> Scope { get; }
        Uri Callback { get; set; }
        string AccessToken { get; set; }
    }

    public class AuthorizationState : IAuthorizationState
    {
        public AuthorizationState(IEnumerable<string> scopes)
        {
            Scope = scopes.ToList();
        }

        public IList<string> Scope { get; private set; }
        public Uri Callback { get; set; }
        public string AccessToken { get; set; }
    }
}

namespace Google.Apis.Authentication
{
    public interface IAuthenticator
    {
    }
}

namespace Google.Apis.Authentication.OAuth2
{
    public class OAuth2Authenticator<TClient> : IAuthenticator
    {
        private readonly TClient client;
        private readonly Func<TClient, IAuthorizationState> authProvider;
        private IAuthorizationState state;

        public OAuth2Authenticator(TClient client, Func<TClient, IAuthorizationState> authProvider)
        {
            this.client = client;
            this.authProvider = authProvider;
        }

        public void LoadAccessToken()
        {
            state = authProvider(client);
        }
    }
}

namespace Google.Apis.Authentication.OAuth2.DotNetOpenAuth
{
    public class NativeApplicationClient
    {
        public const string OutOfBandCallbackUrl = "urn:ietf:wg:oauth:2.0:oob";

        public string ClientIdentifier { get; set; }
        public string ClientSecret { get; set; }

        public Uri RequestUserAuthorization(IAuthorizationState state)
        {
            return new Uri("https://accounts.google.com/o/oauth2/auth?response_type=code&client_id=" + Uri.EscapeDataString(ClientIdentifier ?? "")
                + "&redirect_uri=" + Uri.EscapeDataString(state.Callback.OriginalString) + "&scope=" + Uri.EscapeDataString(string.Join(" ", state.Scope)));
        }

        public IAuthorizationState ProcessUserAuthorization(string authCode, IAuthorizationState state)
        {
            // Here the authorization code itself becomes the access token. Google's real client
            // exchanges the code at the token endpoint for a token.
            state.AccessToken = authCode;
            return state;
        }
    }
}

namespace Google.Apis.Util
{
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public static class Utilities
    {
        public static string GetStringValue(this Enum value)
        {
            var attribute = (StringValueAttribute)Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(StringValueAttribute));
            return attribute.Text;
        }

        public static bool IsNotNullOrEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class EventDateTime
    {
        public string DateTime { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public string Updated { get; set; }

        internal Event Copy()
        {
            return (Event)MemberwiseClone();
        }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }
        public string NextPageToken { get; set; }
    }
}

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public enum Scopes
        {
            [StringValue("https://www.googleapis.com/auth/calendar")]
            Calendar
        }

        public CalendarService(IAuthenticator authenticator)
        {
            // The authenticator is ignored, so requests carry no credentials. The real service
            // uses it to authorize each request.
            Events = new EventsResource();
        }

        public EventsResource Events { get; private set; }
    }

    /// <summary>
    /// A request that runs when fetched, as the service's requests do.
    /// </summary>
    public class Request<T>
    {
        private readonly Func<T> run;

        internal Request(Func<T> run)
        {
            this.run = run;
        }

        public T Fetch()
        {
            lock (EventsResource.Calendars)
            {
                return run();
            }
        }
    }

    public class ListRequest
    {
        private readonly List<Event> calendar;

        internal ListRequest(List<Event> calendar)
        {
            this.calendar = calendar;
        }

        public int MaxResults { get; set; } = 250;
        public string TimeMin { get; set; }
        public string TimeMax { get; set; }
        public string PageToken { get; set; }

        /// <summary>
        /// Keeps the events that overlap TimeMin to TimeMax; the page token is the position of the
        /// page's first event.
        /// </summary>
        public Data.Events Fetch()
        {
            lock (EventsResource.Calendars)
            {
                List<Event> kept = calendar.Where(e => (TimeMin == null || Time(e.End) > Time(TimeMin)) && (TimeMax == null || Time(e.Start) < Time(TimeMax))).ToList();
                // This page token is a plain position in the filtered list, such as "250" for the
                // second page. The real service returns opaque tokens.
                int first = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken);
                return new Data.Events
                {
                    Items = kept.Skip(first).Take(MaxResults).Select(e => e.Copy()).ToList(),
                    NextPageToken = first + MaxResults < kept.Count ? (first + MaxResults).ToString() : null
                };
            }
        }

        private static DateTime Time(EventDateTime time)
        {
            return Time(time.DateTime);
        }

        private static DateTime Time(string time)
        {
            return DateTime.Parse(Uri.UnescapeDataString(time), CultureInfo.InvariantCulture);
        }
    }

    public class EventsResource
    {
        internal static readonly Dictionary<string, List<Event>> Calendars = new Dictionary<string, List<Event>>();

        private static List<Event> Calendar(string calendarId)
        {
            if (!Calendars.ContainsKey(calendarId))
            {
                Calendars[calendarId] = new List<Event>();
            }
            return Calendars[calendarId];
        }

        private static int Find(string calendarId, string eventId)
        {
            int index = Calendar(calendarId).FindIndex(e => e.Id == eventId);
            if (index < 0)
            {
                throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);
            }
            return index;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        public Request<Event> Insert(Event body, string calendarId)
        {
            return new Request<Event>(() =>
            {
                Event stored = body.Copy();
                stored.Id = Guid.NewGuid().ToString("N");
                stored.Updated = Now();
                Calendar(calendarId).Add(stored);
                return stored.Copy();
            });
        }

        public Request<Event> Get(string calendarId, string eventId)
        {
            return new Request<Event>(() => Calendar(calendarId)[Find(calendarId, eventId)].Copy());
        }

        public Request<Event> Update(Event body, string calendarId, string eventId)
        {
            return new Request<Event>(() =>
            {
                Event stored = body.Copy();
                stored.Id = eventId;
                stored.Updated = Now();
                Calendar(calendarId)[Find(calendarId, eventId)] = stored;
                return stored.Copy();
            });
        }

        public Request<string> Delete(string calendarId, string eventId)
        {
            return new Request<string>(() =>
            {
                Calendar(calendarId).RemoveAt(Find(calendarId, eventId));
                return "";
            });
        }

        public ListRequest List(string calendarId)
        {
            lock (Calendars)
            {
                return new ListRequest(Calendar(calendarId));
            }
        }
    }
}
