using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Google.Apis.Authentication;
using Google.Apis.Authentication.OAuth2;
using Google.Apis.Authentication.OAuth2.DotNetOpenAuth;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util;
using DotNetOpenAuth.OAuth2;
using System.Linq;
using System.Runtime.InteropServices;

namespace GoogleAgendaInterface
{
    /// <summary>
    /// AutoDual exposes this class's public methods to COM callers through a generated dual
    /// interface, so renaming or reordering public members changes that interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Agenda
    {
        /* ******************************
         * Agenda.cs
         * Class principale qui permet d'accéder à 
         * Google Agenda
         * ******************************/

        private CalendarService service;   // Service google 
        private Events eventList;          // Liste des evenements on récuperer que 50 evenements par requete 
        private Event ActualEvent;         // Evenement actuel
        private short Index;               // Index: l'evenement actuellement sélectionné
        private short page;                // Page : la page actuelle 
        private short nb;                  // Nombre d'évenement dans la liste 
        /// <summary>
        /// Slot n holds the page token used to fetch page n; slots 0 and 1 stay empty because page
        /// 1 is fetched without a token, so pages[page] is valid from page 2 on.
        /// </summary>
        List<string> pages = new List<string>();  // NextPageToken pour chaque page

        /* Variables d'initialisation */
        private string CalId ;         // L'identifiant du calendrier
        private string Email ;         // Email de connexion
        private string ClientID;       // Cliend ID 
        private string ClientSecret;   // Client Secret
        private string Password;       // Mot de pass temporaire
        private string DateMin;        // Date de debut des evenements pour la liste des evenements 
        private string DateMax;        // Date de fin des évenements

        private bool Connected;

        private IAuthorizationState GetAuthorization(NativeApplicationClient client)
        {
            // Accéder à la page de connexion Google 
            IAuthorizationState state = new AuthorizationState(new[] { CalendarService.Scopes.Calendar.GetStringValue() });
            // The out-of-band callback makes the approval page show the code in the browser
            // instead of redirecting, which is why it is read from the page.
            state.Callback = new Uri(NativeApplicationClient.OutOfBandCallbackUrl);
            var authUri = client.RequestUserAuthorization(state);


            Browser browser = new Browser(Email, Password);
            browser.webBrowser1.Navigate(authUri.ToString());
            browser.ShowDialog();

            // Recuperer le code de connexion
            
            string authCode = "";
            // The code is read only when the dialog succeeded and the browser stopped on the
            // approval page, where the code sits in the element with id "code".
            if (browser.Success && browser.webBrowser1.Document.Url.OriginalString.Contains("https://accounts.google.com/o/oauth2/approval"))
            {
                HtmlElement codeElement = browser.webBrowser1.Document.GetElementById("code");
                if (codeElement != null)
                {
                    authCode = codeElement.InnerText;
                }
                Connected = true;
            }
            else
            {
                Connected = false;
            }
            // This runs even when not connected, in which case an empty code is exchanged.
            return client.ProcessUserAuthorization(authCode, state);
        }


        /* 
         * Description: Permet de créer un évenement
         * 
         * Parametre :
         * String Sum : Resumer
         * String Loc : Localisation 
         * String Desc : Description
         * String StartTime : Debut formater comme ceci : 2013-05-03T10%3a00%3a00 
         *                                                 ...2013-mois-jour-heure%3aminute%3aseconde
         * String EndTime : Fin formater comme ceci : 2013-05-03T10%3a00%3a00 
         *                                                 ...2013-mois-jour-heure%3aminute%3aseconde
         * 
         * Retour : Retourne l'String de l'évenement  
         * 
         */
        public string CreateEvent(String Sum, String Loc, String Desc, String StartTime, String EndTime)
        {
             Event body = new Event
             {
                 Summary = Sum,
                 Location = Loc, 
                 Description = Desc,
                 Start = new EventDateTime() { DateTime = StartTime },
                 End = new EventDateTime() { DateTime = EndTime }
             };

             // Returns the identifier assigned by the service, which GetEvent, UpdateEvent and
             // DeleteEventId accept later.
             Event result = service.Events.Insert(body, CalId).Fetch();
             return result.Id;     
        }


        /* 
         * Description: Permet de récuperer un Evenement dans le calendrier
         * 
         * Param : 
         * String EventId : Identifiant de l'évenement dans Google Agenda
         * 
         * Retour : Event Google Agenda => ActualEvent  
         * 
         */
        public bool GetEvent(String EventId)
        {
            ActualEvent = service.Events.Get(CalId, EventId).Fetch();
            return true;
        }

        public bool isConnected()
        {
            return Connected;
        }


        /* 
         * Permet de récuperer les infos de l'Evenement
         */
        public String GetEventId()
        {
            if (ActualEvent != null)
                return ActualEvent.Id;
            return "";
        }

        public String GetSummary()
        {
            // Each getter returns "" when no event is selected or the field is null or empty, so
            // COM callers never receive null.
            if (ActualEvent != null && ActualEvent.Summary.IsNotNullOrEmpty())
                return ActualEvent.Summary;
            return "";
        }

        public String GetLocation()
        {
            if (ActualEvent != null && ActualEvent.Location.IsNotNullOrEmpty())
                return ActualEvent.Location;
            return "";
        }

        public String GetDescription()
        {
            if (ActualEvent != null && ActualEvent.Description.IsNotNullOrEmpty())
                return ActualEvent.Description;
            return "";
        }

        public String GetStart()
        {
            // Start is dereferenced without a null check, so an event with no Start value fails
            // here instead of returning "".
            if (ActualEvent != null && ActualEvent.Start.DateTime.IsNotNullOrEmpty())
                return ActualEvent.Start.DateTime.ToString();
            return "";
        }

        public String GetEnd()
        {
            if (ActualEvent != null && ActualEvent.End.DateTime.IsNotNullOrEmpty())
                return ActualEvent.End.DateTime.ToString();
            return "";
        }
        public String GetLastEdit()
        {
            // Unlike the other getters, this one has no guard and needs ActualEvent to be set.
            return ActualEvent.Updated.ToString();
        }

    


        /* 
         * Description: Permet de mettre à jour un evenement
         *
         *   Toutes les infos a part l'EventId sont facultatives
         *   Si certaines infos sont manquantes elles ne sont pas modifiées
         */
        public bool UpdateEvent(String EventId, String Sum, String Loc, String Desc, String StartTime, String EndTime)
        {
            // Get The Event
            Event currentEvent = service.Events.Get(CalId, EventId).Fetch();

            if (Sum != null)
                currentEvent.Summary = Sum;

            if (Loc != null)
                currentEvent.Location = Loc;

            if (Desc != null)
                currentEvent.Description = Desc;

            // Start and End are left unchanged when null or empty, since an empty time is never
            // valid.
            if (!string.IsNullOrEmpty(StartTime))
                currentEvent.Start = new EventDateTime() { DateTime = StartTime };

            if (!string.IsNullOrEmpty(EndTime))
                currentEvent.End = new EventDateTime() { DateTime = EndTime };

            Event newEvent = service.Events.Update(currentEvent, CalId, currentEvent.Id).Fetch();
            // Absolute position is computed before EventList resets page and Index; e.g. page 3,
            // Index 7 gives 2*50+7 = 107, then GoTo(107) reselects the same slot.
            int position = (page - 1) * 50 + Index;
            EventList();
            GoTo(position);
            if (newEvent.Id.IsNotNullOrEmpty())
                return true;
            return false;
        }



        /* 
         * Description: Permet de supprimer un evenement à l'aide de son ID 
         * 
         */
        public void DeleteEventId(String EventId)
        {
            service.Events.Delete(CalId, EventId).Fetch();
        }



        /*
         * Supprime l'évenement dont on a obtenu les informations.
         */
        public void DeleteActualEvent()
        {
            // Position must be captured before the delete and the list rebuild, since EventList
            // resets page and Index to 1.
            int position = (page - 1) * 50 + Index;
            service.Events.Delete(CalId, ActualEvent.Id).Fetch();
            EventList();
            GoTo(position);
        }




        /*
         * Description: Permet d'établir une liste des evenements entre deux dates.
         * 
         * Utilisez la fonction GoTo pour obtenir les informations d'un evenement
         *   
         *         http://developers.google.com/google-apps/calendar/v3/reference/events/list
         *
         */
        public void EventList()
        {
            try
            {
                var request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;
                eventList = request.Fetch();

                Index = 1;
                page = 1;
                nb = 0;
                nb += (short)eventList.Items.Count();
                pages = new List<String>();
                pages.Add(""); // initialisation pour avoir la premiere page en memoire
                pages.Add("");

                // Walks every page once to total nb and record each token, so GoTo can jump
                // straight to page n later. With 120 events: tokens for pages 2 and 3 are stored
                // and nb becomes 120.
                while (!string.IsNullOrEmpty(eventList.NextPageToken))
                {
                    request = service.Events.List(CalId);
                    request.MaxResults = 50;
                    request.TimeMin = DateMin;
                    request.TimeMax = DateMax;
                    pages.Add(eventList.NextPageToken);
                    request.PageToken = eventList.NextPageToken;
                    eventList = request.Fetch();
                    nb += (short)eventList.Items.Count();
                }


                // The walk leaves eventList on the last page, so page 1 is fetched again to match
                // Index = 1 and page = 1.
                request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;
                eventList = request.Fetch();

            }
            catch (Exception)
            {
                // On any failure the counters drop to zero, so NextEvent and BeforeEvent return -1
                // and GoTo takes its fallback branch.
                nb = 0;
                Index = 0;
                page = 0;
            }
           
        }




        /* 
         * Retourne le nombre d'evenements dans la liste 
         */
        public int NbEvent()
        {
            return nb;
        }


        public int nIndex()
        {
            return Index;
        }

        /*
         * Retourne la page actuelle
         */
        public int nPage()
        {
            return page;
        }


        /*
         * 
         * Description : passe a la page suivante
         * 
         * Retourne true si il y a une page suivante et si il peut y acceder
         * 
         * 
         */
        public bool NextPage()
        {
            
            // page is incremented before reading pages[page], so the token for the new page is
            // used; this depends on EventList having filled pages beforehand.
            if(!string.IsNullOrEmpty(eventList.NextPageToken))              // read the NextPage if exist
            {
                var request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;
                page++;
                request.PageToken = pages[page];
                eventList = request.Fetch(); 

                return true;
            }
            return false;      
        }


        /* 
         * 
         * Description : passe a la page précédente 
         * 
         * Retourne true si il y a une page précedente
         * 
         */
        public bool BeforePage()
        {

            // Page 1 needs no token, and pages[1] is empty, so stepping back to page 1 sends an
            // empty token.
            if (page > 1)                
            {
                var request = service.Events.List(CalId); // On se met sur la requete
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;
                page--;
                request.PageToken = pages[page];        // On ajoute le nextPageToken precedent
                eventList = request.Fetch();             // On lance la requete

                return true;
            }
            return false;
        }



        /* 
         * Description : Passe a l'évenement suivant 
         * 
         * Retourne l'index de l'element 
         */
        public int NextEvent()
        {
            if (nb > 0)
            {
                if (Index > 0)
                {
                    // Index is 1-based within a page of at most 50; the second test stops at the
                    // last event overall. E.g. page 2, Index 20 with nb 70 gives 50+20 = 70, which
                    // is not below 70, so it tries the next page.
                    if (Index < 50 && ((page-1) * 50 + Index) < nb)
                    {
                        Index++;
                        ActualEvent = eventList.Items[Index - 1];
                    }
                    else if (NextPage())
                    {
                        Index = 1;
                        ActualEvent = eventList.Items[Index - 1];
                    }
                }
                return Index;
            }
            return -1;  // si pas d'elements -1

        }


        /* 
         * Description : Retourne à l'évenement précedent
         * 
         */ 
         public int BeforeEvent()
         {
             if (nb > 0)
             {
                if (Index > 1)
                {
                   Index--;
                   ActualEvent = eventList.Items[Index - 1];
                }
                else if (BeforePage())
                {
                     // After stepping back a page, Index points at the 50th slot, the last on a
                     // full page.
                     Index = 50;
                     ActualEvent = eventList.Items[Index - 1];
                }
                else
                {
                     Index = 1;
                }
                return Index;
             }
             return -1;
         }




         /* 
          * Description: permet d'acceder à un element 50 par 50 
          * Retourne true si l'evenement est dans le tableau
          * 
          * Sinon il rajoute une page a la derniere page requete pour acceder à l'ement demandé et retourne false
          * Meme si il retourne false l'element est !!!ACCESSIBLE!!! Il faut juste le boucler et regresser un peu
          */
        public bool GoTo(int Go)
        {
            // Si l'index est inferieur au nombre d'evenements et si l'index est plus grand que 0
             if (Go <= nb && Go > 0)
            {

                var request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;

                // Converts a 1-based absolute position into page and in-page index: Go = 107 gives
                // page 3, Index 7.
                Index = (short)Go;
                page = 1;
                while (Index > 50)
                {
                    Index -= 50;
                    page++;
                }

                if (page > 1)
                {
                    request.PageToken = pages[page];
                }

                eventList = request.Fetch(); // Lance la requete
                ActualEvent = eventList.Items[Index - 1];
                return true;
            }
             // si l'index est plus grand que le nombre d'event on modifie la requete pour avoir l'evenement
            // et le nombre d'evenements avec l'index
            else if (Go > nb)
            {


                // Index and page are derived by the same arithmetic as above.
                Index = (short)Go;
                while (Index > 50)
                {
                    Index -= 50;
                }

                var request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;

                page = 1;
                while (Go > 50)
                {
                    Go -= 50;
                    page++;
                }
                // A page past the last one listed holds nothing: no event is selected.
                if (page > 1 && page >= pages.Count)
                {
                    ActualEvent = null;
                    return false;
                }
                if (page > 1)
                {
                    request.PageToken = pages[page];
                }
                eventList = request.Fetch();
                // Past the end of the page, e.g. after deleting the last event, no event is
                // selected; the caller steps back with BeforeEvent.
                ActualEvent = eventList.Items.ElementAtOrDefault(Index - 1);
                return false;
            }
            else
            {

                // Sinon on place l'index au premier evenements  
                var request = service.Events.List(CalId);
                request.MaxResults = 50;
                request.TimeMin = DateMin;
                request.TimeMax = DateMax;
                eventList = request.Fetch();
                // Taken when Go is 0 or negative; the first item is selected, or none when Items
                // is empty.
                ActualEvent = eventList.Items.FirstOrDefault();
                Index = 1;
                page = 1;
                return false;
            }
        }




        /* 
         * 
         * Description : Permet de trouver l'evenement dont on connait l'ID 
         * 
         */
        public bool FindId(String TheId)
        {
            var request = service.Events.List(CalId);
            request.MaxResults = 50;
            request.TimeMin = DateMin;
            request.TimeMax = DateMax;

            page = 1;
            Index = 1;
            eventList = request.Fetch();
            // nb is reset from the page just fetched, not from the full list total that EventList
            // computes.
            nb = (short)eventList.Items.Count();
            // Every event of the page is compared, from the first; the one found stays selected.
            for (int i = 1; i <= nb; i++)
            {
                Index = (short)i;
                ActualEvent = eventList.Items[i - 1];
                if (ActualEvent.Id.Equals(TheId))
                {
                    return true;
                }
            }

            return false;
        }


        
        public void Browser()
        {
            Interface window =  new Interface();
            window.ShowDialog();
        }



        /* 
         * Description: Permet de se connecter à Google Agenda
         * 
         * Parametre :
         * String calId : Identifiant du calendrier
         * String email, String password : Compte Google saisi dans la fenetre de connexion
         * String clientId, String clientSecret : Identifiants de l'application
         * String dateMin, String dateMax : Dates de la liste des evenements, formatées comme StartTime
         * 
         * Retour : true si la connexion a été approuvée
         * 
         */
        public bool Connect(String calId, String email, String clientId, String clientSecret, String password, String dateMin, String dateMax)
        {
            CalId = calId;
            Email = email;
            ClientID = clientId;
            ClientSecret = clientSecret;
            Password = password;
            DateMin = dateMin;
            DateMax = dateMax;

            var provider = new NativeApplicationClient { ClientIdentifier = ClientID, ClientSecret = ClientSecret };
            var auth = new OAuth2Authenticator<NativeApplicationClient>(provider, GetAuthorization);
            service = new CalendarService(auth);
            auth.LoadAccessToken();    // Affiche la fenetre de connexion
            return Connected;
        }

    }
} 
