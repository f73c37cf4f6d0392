/*
 * Wraps a REST API for COM callers. Authentification picks the base URL and client credentials,
 * gets a bearer token by password grant, looks up the company by identifier and posts the company
 * selection. Every later request sends that token and builds its URI from the same base URL, so
 * Authentification must run first. UploadDocuments sends one file as multipart data, then creates
 * or updates a document for each returned file uuid, first finding or creating a type 2 folder
 * when a folder name is given. Most failures show a message box and return null, 0 or false
 * instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrivoMex
{
    /// <summary>
    /// COM activation under this ProgId goes through the empty public constructor below;
    /// Authentification then fills in all state.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("PrivoMex.WbConnect")]
    public class WbConnect
    {
        /// <summary>
        /// Bearer token from Connect, sent on every request after login. Until then it is null and
        /// the header carries only "Bearer ".
        /// </summary>
        private string token;
        /// <summary>
        /// Id of the company found by identifier. 0 means none, and UploadDocuments does nothing
        /// while it is 0.
        /// </summary>
        private int CompanyId;
        /// <summary>
        /// True only after the company selection call returned 200.
        /// </summary>
        private bool isCompanySelected;
        /// <summary>
        /// Last company matched by GetCompany(string). GetUserProfile reads its identifier outside
        /// its try block, so a company must already be matched when it runs. The UploadDocuments
        /// path ensures this, because CompanyId becomes non-zero only after a match.
        /// </summary>
        private Societe company;
        /// <summary>
        /// Base URL that every endpoint path is appended to. Only Authentification sets it; before
        /// that the URIs are relative and WebRequest.Create rejects them.
        /// </summary>
        private string urlWb;
        /// <summary>
        /// Client credentials sent with the token request; which pair is used depends on the demo
        /// flag.
        /// </summary>
        private string Client_ID;
        private string Client_Secret;

        /// <summary>
        /// State starts empty; Authentification fills it in.
        /// </summary>
        public WbConnect()
        {
        }

        /// <summary>
        /// The steps run in a fixed order, each needing the one before: endpoint choice, token
        /// request, company lookup with the new token, then company selection. Returns true only
        /// when the selection call succeeds. A failed token step returns false after Connect's
        /// message box, and an unknown company shows its own message box. A failed selection still
        /// leaves CompanyId set, so GetCompanyId() can be non-zero while IsCompanySelected() is
        /// false.
        /// </summary>
        public bool Authentification(bool demo, string username, string password, string cCompany)
        {
            Response response;
            // The demo flag chooses between the two endpoint and credential pairs.
            if (demo)
            {
                urlWb = "https://api-staging.privomex.be/api/v1";
                Client_ID = "YOUR_STAGING_CLIENT_ID";
                Client_Secret = "YOUR_STAGING_CLIENT_SECRET";
            }
            else
            {
                urlWb = "https://api.privomex.be/api/v1";
                Client_ID = "YOUR_CLIENT_ID";
                Client_Secret = "YOUR_CLIENT_SECRET";
            }
            // An environment variable, when set, overrides the base URL in both modes; the client
            // id and secret still follow the demo flag.
            urlWb = Environment.GetEnvironmentVariable("PRIVOMEX_URL") ?? urlWb;
            response = Connect(username, password, Client_ID, Client_Secret);
            if (response == null)
            {
                return false;
            }
            // Stored before the lookup below, because GetCompanyId sends it in its Authorization
            // header.
            SetToken(response.access_token);
            // Also caches the matched company in the company field. Both no match and a failed
            // request give 0.
            int companyId = GetCompanyId(cCompany);
            if (companyId == 0)
            {
                MessageBox.Show("Unable to connect to the company.");
                return false;
            }
            SetCompanyId(companyId);
            // Sends the chosen id to the company endpoint with the same token.
            bool selected = CompanyAuth(companyId);
            SetisCompanySelected(selected);
            return selected;
        }

        /// <summary>
        /// Null until Authentification has stored a token.
        /// </summary>
        public string GetToken()
        {
            return token;
        }

        private void SetToken(string ctoken)
        {
            token = ctoken;
        }

        /// <summary>
        /// 0 until a company lookup in Authentification or ChooseCompany succeeds.
        /// </summary>
        public int GetCompanyId()
        {
            return CompanyId;
        }

        private void SetCompanyId(int cID)
        {
            CompanyId = cID;
        }

        public bool IsCompanySelected()
        {
            return isCompanySelected;
        }

        private void SetisCompanySelected(bool lselected)
        {
            isCompanySelected = lselected;
        }

        /// <summary>
        /// Returns the cached company: the last match of any GetCompany(string) or
        /// GetCompanyId(string) call, which is not necessarily the selected company.
        /// </summary>
        public Societe GetCompany()
        {
            return company;
        }

        /// <summary>
        /// Runs the same lookup and selection as the end of Authentification, except that a failed
        /// lookup here also sets isCompanySelected to false while CompanyId keeps its previous
        /// value.
        /// </summary>
        private bool ChooseCompany(string cCompany)
        {
            bool result;
            int companyId = GetCompanyId(cCompany);
            if (companyId == 0)
            {
                result = false;
            }
            else
            {
                SetCompanyId(companyId);
                result = CompanyAuth(companyId);
            }
            SetisCompanySelected(result);
            return result;
        }

        /// <summary>
        /// Sends DELETE to the logout endpoint with the current token. Returns true on status 200;
        /// on any exception it shows a message box and returns false. Token, company id and flags
        /// are left as they are.
        /// </summary>
        public bool CloseSession()
        {
            string uri = urlWb + "/auth/logout";
            // The request is created outside the try, so a bad base URL throws to the caller
            // instead of showing a message box.
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "DELETE";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            try
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    // GetResponse already throws WebException for 4xx and 5xx statuses. This check
                    // turns any status other than 200, such as 204, into an exception handled by
                    // the catch below. The same check appears in each request method.
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    return true;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the id of the document created or updated, or 0 when no company is set, the file
        /// upload fails or the document call fails. idDoc decides between update and create: an
        /// existing document with that id is replaced by PUT, otherwise a new one is posted.
        /// keywords must not be null, since UploadDocument splits it outside any try.
        /// </summary>
        public int UploadDocuments(string cPath, int idDoc, string cDos, string nom, string invoiceDate, string dueDate, int montant, string notes, string keywords)
        {
            int documentId = 0;
            if (GetCompanyId() != 0)
            {
                ListFiles listFiles = UploadFiles(cPath);
                // Null means the upload failed and its message box was already shown; a reply
                // without a data array also skips the loop.
                if (listFiles != null && listFiles.data != null)
                {
                    foreach (OneFile item in listFiles.data)
                    {
                        // Each pass overwrites documentId, so earlier ids are lost when the server
                        // returns more than one file.
                        documentId = UploadDocument(cPath, item.file_uuid, idDoc, cDos, nom, invoiceDate, dueDate, montant, notes, keywords);
                    }
                }
            }
            return documentId;
        }

        /// <summary>
        /// GETs the profile with the cached company's identifier as the with parameter and returns
        /// the user in the reply's data. Any failure gives null after a message box, and a reply
        /// without data gives null with no message box.
        /// </summary>
        private User GetUserProfile()
        {
            string uri = urlWb + "/profile?with=" + company.identifier;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Accept = "application/json";
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ResponseUser));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ResponseUser responseUser = obj as ResponseUser;
                    return responseUser.data;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decides between update and create for UploadDocument. Returns true only when GET on the
        /// document path returns 200 and the reply's data.id equals idDoc. Every exception,
        /// including a 404 WebException, gives false with no message box. Example: idDoc 0 requests
        /// the path ending in /documents/0 and, unless the server returns a document with id 0,
        /// yields false, so a new document is posted.
        /// </summary>
        private bool DocumentExists(int idDoc)
        {
            string uri = urlWb + "/documents/" + idDoc;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Accept = "application/json";
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ResponseDocument));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ResponseDocument responseDocument = obj as ResponseDocument;
                    // A reply without data counts as not found.
                    if (responseDocument.data != null)
                    {
                        return responseDocument.data.id == idDoc;
                    }
                    return false;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a document for one uploaded file and sends it. With a folder name the document
        /// goes into that type 2 folder, found by name or created, with status 3; without one it
        /// carries invoice fields and status 0. Returns the id from the reply's data, or 0 on any
        /// failure: folder lookup or creation, an HTTP error, or a reply without data.
        /// </summary>
        private int UploadDocument(string cPath, string idFile, int idDoc, string cDos, string nom, string invoiceDate, string dueDate, int montant, string notes, string keywords)
        {
            int folderId = 0;
            int userId = 0;
            // Default status 3 is for a document filed in a folder; it changes to 0 below when no
            // folder name is given. The same value goes into the document and into the query
            // string.
            int status = 3;
            // Replaced before use by one of the two URIs chosen after DocumentExists.
            string uri = urlWb + "/documents?status=3&limit=10&offset=0";
            // The value is not used further below, so a failed profile lookup (null) does not stop
            // the upload.
            userId = GetUserProfile()?.id ?? 0;
            bool withoutFolder;
            // A null or empty folder name means no folder lookup; invoice data is sent instead.
            if (string.IsNullOrEmpty(cDos))
            {
                withoutFolder = true;
                status = 0;
            }
            else
            {
                withoutFolder = false;
                // This lookup returns null on failure, after its message box; nothing is uploaded
                // then.
                ListFolders folderFromAccountant = GetFolderFromAccountant(cDos);
                if (folderFromAccountant == null)
                {
                    return 0;
                }
                // When the name matches several folders, the first one listed is used; when none
                // is found, a new folder is created.
                if (folderFromAccountant.data.Count > 0)
                {
                    OneFolder oneFolder = folderFromAccountant.data.ElementAt(0);
                    folderId = oneFolder.id;
                }
                else
                {
                    // Created with type 2, the type GetFolderFromAccountant filters on, so the
                    // next upload with the same name finds this folder.
                    OneFolder oneFolder = CreateFolder(cDos, 2);
                    if (oneFolder == null)
                    {
                        return 0;
                    }
                    folderId = oneFolder.id;
                }
            }
            Document document = new Document();
            document.file_uuid = idFile;
            // Only the file name part is kept: for the path C:\scans\a.pdf the name is a.pdf.
            document.name = Path.GetFileName(cPath);
            document.status = status;
            // Invoice data is attached only when there is no folder, and payment_status always
            // starts at 0; with a folder, only folder_id is set.
            if (withoutFolder)
            {
                Invoice invoice = new Invoice();
                invoice.date = invoiceDate;
                invoice.due_date = dueDate;
                invoice.payment_status = 0;
                invoice.amount = montant;
                invoice.third_name = nom;
                document.invoice = invoice;
            }
            else
            {
                document.folder_id = folderId;
            }
            document.notes = notes;
            // Splits on commas with no trimming, so "tax, 2023" becomes "tax" and " 2023". This
            // runs outside the try, so a null keywords throws to the caller.
            document.keywords = keywords.Split(',');
            // JavaScriptSerializer writes every public field, so id, whichever of folder_id or
            // invoice was not set, and other unset fields are sent too, as 0 or null.
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            string text = javaScriptSerializer.Serialize(document);
            // Each request gets a new, empty cookie container, so no cookies carry over between
            // calls.
            CookieContainer cookieContainer = new CookieContainer();
            // An existing document is replaced with PUT on its own path. Otherwise POST goes to
            // the collection with the document's status in the query, for example status=0 for a
            // document without a folder.
            bool exists = DocumentExists(idDoc);
            if (exists)
            {
                uri = urlWb + "/documents/" + idDoc;
            }
            else
            {
                uri = urlWb + "/documents?status=" + status + "&limit=10&offset=0";
            }
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            if (exists)
            {
                httpWebRequest.Method = "PUT";
            }
            else
            {
                httpWebRequest.Method = "POST";
            }
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.CookieContainer = cookieContainer;
            // ContentLength counts UTF-8 bytes, which matches what StreamWriter writes by default
            // (UTF-8 without a byte order mark); a mismatch would make the request fail.
            httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(text);
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            try
            {
                // Closing the writer closes the request stream, which must happen before
                // GetResponse sends the request.
                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                streamWriter.Write(text);
                streamWriter.Close();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ResponseDocument));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ResponseDocument responseDocument = obj as ResponseDocument;
                    // A reply without data returns 0, the same value as a failure.
                    if (responseDocument.data == null)
                    {
                        return 0;
                    }
                    return responseDocument.data.id;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error status (a WebException that carries a response): the code and
                // reply body go to the console rather than a message box, and 0 is returned. The
                // reader, stream and response are disposed in that order.
                WebResponse response = ex.Response;
                try
                {
                    HttpWebResponse httpWebResponse2 = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpWebResponse2.StatusCode);
                    Stream responseStream = response.GetResponseStream();
                    try
                    {
                        StreamReader streamReader = new StreamReader(responseStream);
                        try
                        {
                            string value = streamReader.ReadToEnd();
                            Console.WriteLine(value);
                        }
                        finally
                        {
                            if (streamReader != null)
                            {
                                ((IDisposable)streamReader).Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (responseStream != null)
                        {
                            ((IDisposable)responseStream).Dispose();
                        }
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        ((IDisposable)response).Dispose();
                    }
                }
                return 0;
            }
            catch (Exception ex2)
            {
                // Everything else lands here, including network failures with no response and the
                // exception thrown above for a non-200 success status.
                MessageBox.Show(ex2.Message);
                return 0;
            }
        }

        /// <summary>
        /// Creates a folder at the top level: parent_id 0, position 0. Returns null on failure,
        /// after showing a message box for failures other than an HTTP error response.
        /// </summary>
        private OneFolder CreateFolder(string cname, int type)
        {
            string uri = urlWb + "/folders";
            OneFolder oneFolder = new OneFolder();
            oneFolder.name = cname;
            oneFolder.type = type;
            oneFolder.position = 0;
            oneFolder.parent_id = 0;
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            string text = javaScriptSerializer.Serialize(oneFolder);
            // Static, process-wide setting: the client now sends the body without an Expect:
            // 100-continue header and without waiting for an interim reply. It affects later
            // requests from this process as well.
            ServicePointManager.Expect100Continue = false;
            CookieContainer cookieContainer = new CookieContainer();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.CookieContainer = cookieContainer;
            // The byte count must equal what the writer sends below, as in UploadDocument.
            httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(text);
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            try
            {
                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                streamWriter.Write(text);
                streamWriter.Close();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ResponseFolder));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ResponseFolder responseFolder = obj as ResponseFolder;
                    // Null when the reply has no data; UploadDocument then returns 0.
                    return responseFolder.data;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HTTP error status: the code goes to the console, and the body is read but not
                // shown.
                WebResponse response = ex.Response;
                try
                {
                    HttpWebResponse httpWebResponse2 = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpWebResponse2.StatusCode);
                    Stream responseStream = response.GetResponseStream();
                    try
                    {
                        StreamReader streamReader = new StreamReader(responseStream);
                        try
                        {
                            string value = streamReader.ReadToEnd();
                        }
                        finally
                        {
                            if (streamReader != null)
                            {
                                ((IDisposable)streamReader).Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (responseStream != null)
                        {
                            ((IDisposable)responseStream).Dispose();
                        }
                    }
                }
                finally
                {
                    if (response != null)
                    {
                        ((IDisposable)response).Dispose();
                    }
                }
                return null;
            }
            catch (Exception ex2)
            {
                MessageBox.Show(ex2.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends one file as a multipart/form-data POST to the files endpoint, with the field name
        /// and content type given by the caller and the full path as the part's filename. The body
        /// is built outside the try, so a missing file or a failed connection throws to the caller;
        /// only the response step shows a message box and returns null.
        /// </summary>
        private ListFiles HttpUploadFile(string file, string paramName, string contentType)
        {
            string requestUriString = urlWb + "/files";
            // The boundary is a run of dashes followed by the current tick count in lowercase hex,
            // so each call gets a different boundary.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each delimiter is CRLF, two dashes, the boundary, then CRLF. The leading CRLF before
            // the first one is preamble that multipart readers skip.
            byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            Stream requestStream = httpWebRequest.GetRequestStream();
            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);
            string format = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            string header = string.Format(format, paramName, file, contentType);
            byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            requestStream.Write(headerBytes, 0, headerBytes.Length);
            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            // Copies the file in 4096-byte chunks until Read returns 0 at end of file.
            byte[] buffer = new byte[4096];
            int count;
            while ((count = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, count);
            }
            fileStream.Close();
            // The closing delimiter adds two dashes after the boundary to end the body.
            byte[] trailerBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(trailerBytes, 0, trailerBytes.Length);
            // The request stream must be closed before GetResponse, which sends the request.
            requestStream.Close();
            try
            {
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListFiles));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListFiles listFiles = obj as ListFiles;
                    return listFiles;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Uploads the file at cPath as the single part file[file_0], using only the file name
        /// without its directory as filename. Returns the reply's list of file uuids, or null after
        /// a message box on any failure, including a missing file.
        /// </summary>
        private ListFiles UploadFiles(string cPath)
        {
            string requestUriString = urlWb + "/files";
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUriString);
            // The header declares the boundary ---BOUNDARY, so the body uses -----BOUNDARY (two
            // more dashes in front) as its delimiter and -----BOUNDARY-- as the closing one.
            httpWebRequest.ContentType = "multipart/form-data; boundary=---BOUNDARY";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            try
            {
                Stream requestStream = httpWebRequest.GetRequestStream();
                string extension = Path.GetExtension(cPath).ToUpperInvariant();
                string contentType = "";
                // The blank lines before the first delimiter are preamble, which multipart readers
                // ignore.
                string openingDelimiter = "\r\n\r\n-----BOUNDARY\r\n";
                byte[] openingBytes = Encoding.ASCII.GetBytes(openingDelimiter);
                requestStream.Write(openingBytes, 0, openingBytes.Length);
                // The extension is compared in upper case, so ".jpg" and ".pdf" match too; others
                // fall through to "multipart/form-data" as the part's content type.
                if (extension == ".JPG")
                {
                    contentType = "image/jpeg";
                }
                else if (extension == ".PDF")
                {
                    contentType = "application/pdf";
                }
                else
                {
                    contentType = "multipart/form-data";
                }
                string format = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n";
                string header = string.Format(format, "file[file_0]", Path.GetFileName(cPath), contentType);
                // The file bytes below are streamed raw.
                header += "Content-Transfer-Encoding: binary\r\n\r\n";
                byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerBytes, 0, headerBytes.Length);
                FileStream fileStream = new FileStream(cPath, FileMode.Open, FileAccess.Read);
                // Copies the file in 4024-byte chunks until Read returns 0.
                byte[] buffer = new byte[4024];
                int count;
                while ((count = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    requestStream.Write(buffer, 0, count);
                }
                fileStream.Close();
                // The closing delimiter ends with "--", which ends the multipart body.
                string closingDelimiter = "\r\n-----BOUNDARY--\r\n\r\n";
                byte[] closingBytes = Encoding.UTF8.GetBytes(closingDelimiter);
                requestStream.Write(closingBytes, 0, closingBytes.Length);
                requestStream.Close();
                // The request is sent only now, after the request stream has been closed.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListFiles));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListFiles listFiles = obj as ListFiles;
                    return listFiles;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// GETs documents filtered by status and returns the list, or null after a message box. A
        /// status of 0 is replaced by 3, so GetDocuments(0) and GetDocuments(3) request the same
        /// list and status 0 cannot be asked for here.
        /// </summary>
        public ListDocuments GetDocuments(int status)
        {
            if (status == 0)
            {
                status = 3;
            }
            string uri = urlWb + "/documents?status=" + status;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    // Members missing from the reply keep their defaults: 0 for numbers, null for
                    // strings and lists.
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListDocuments));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListDocuments listDocuments = obj as ListDocuments;
                    return listDocuments;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists folders of type 2, the type CreateFolder uses for accountant folders, filtered by
        /// name. The name is URL-escaped, so characters like '&amp;' or '#' stay in it.
        /// </summary>
        public ListFolders GetFolderFromAccountant(string name)
        {
            // A null name becomes an empty one, because Uri.EscapeDataString throws on null.
            string uri = urlWb + "/folders?type=2&name=" + Uri.EscapeDataString(name ?? "");
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListFolders));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListFolders listFolders = obj as ListFolders;
                    return listFolders;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists type 0 folders under parentid. An empty name leaves out the name filter. The name
        /// is URL-escaped.
        /// </summary>
        public ListFolders GetFolders(int parentid, string name)
        {
            string uri = null;
            // Example: GetFolders(5, "A B") requests folders?type=0&parent_id=5&name=A%20B, while
            // GetFolders(0, null) leaves out the name part.
            if (string.IsNullOrEmpty(name))
            {
                uri = urlWb + "/folders?type=0&parent_id=" + parentid;
            }
            else
            {
                uri = string.Concat(urlWb, "/folders?type=0&parent_id=", parentid, "&name=", Uri.EscapeDataString(name));
            }
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListFolders));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListFolders listFolders = obj as ListFolders;
                    return listFolders;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Selects company nid for the session with a POST that has an empty form body and the
        /// bearer token. Returns true when the reply is 200 and its body reads as the token shape;
        /// the token field is not changed. Any failure shows a message box and returns false.
        /// </summary>
        private bool CompanyAuth(int nid)
        {
            string uri = urlWb + "/auth/company/" + nid;
            ServicePointManager.Expect100Continue = false;
            CookieContainer cookieContainer = new CookieContainer();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.CookieContainer = cookieContainer;
            httpWebRequest.Accept = "application/json";
            httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
            try
            {
                // Opening and closing the request stream without writing to it gives the POST an
                // empty body.
                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                streamWriter.Close();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Response));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    Response response = obj as Response;
                    return true;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Password-grant token request: posts the form to the token endpoint without an
        /// Authorization header. Returns the parsed reply holding access_token, or null after a
        /// message box.
        /// </summary>
        private Response Connect(string username, string password, string client_id, string client_secret)
        {
            // Username and password are escaped, so a+b@x becomes a%2Bb%40x, and null becomes
            // empty; client id and secret are inserted as they are.
            string text = string.Format("grant_type={0}&username={1}&password={2}&client_id={3}&client_secret={4}", "password", Uri.EscapeDataString(username ?? ""), Uri.EscapeDataString(password ?? ""), client_id, client_secret);
            string uri = urlWb + "/auth/token";
            ServicePointManager.Expect100Continue = false;
            CookieContainer cookieContainer = new CookieContainer();
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.CookieContainer = cookieContainer;
            // Matches the UTF-8 bytes the writer sends.
            httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(text);
            httpWebRequest.Accept = "application/json";
            try
            {
                StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream());
                streamWriter.Write(text);
                streamWriter.Close();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Response));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    Response response = obj as Response;
                    return response;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// GETs the company list visible to the current token, or null after a message box.
        /// </summary>
        public ListeSocietes GetCompanies()
        {
            string uri = urlWb + "/companies";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListeSocietes));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListeSocietes listeSocietes = obj as ListeSocietes;
                    return listeSocietes;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up a company by identifier and caches the first match in the company field, which
        /// GetUserProfile later reads. On no match the cache keeps its previous value. The
        /// identifier is URL-escaped.
        /// </summary>
        public Societe GetCompany(string cname)
        {
            string uri = urlWb + "/companies?identifier=" + Uri.EscapeDataString(cname ?? "");
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                httpWebRequest.Headers["Authorization"] = "Bearer " + GetToken();
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Accept = "application/json";
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                try
                {
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Server error (HTTP {0}: {1}).", httpWebResponse.StatusCode, httpWebResponse.StatusDescription));
                    }
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(ListeSocietes));
                    object obj = dataContractJsonSerializer.ReadObject(httpWebResponse.GetResponseStream());
                    ListeSocietes listeSocietes = obj as ListeSocietes;
                    // A reply without data throws here and ends in the catch below, as a message
                    // box and null.
                    if (listeSocietes.data.Count > 0)
                    {
                        company = listeSocietes.data.ElementAt(0);
                        return company;
                    }
                    return null;
                }
                finally
                {
                    if (httpWebResponse != null)
                    {
                        ((IDisposable)httpWebResponse).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for no match or a failed request. The local variable hides the company field;
        /// GetCompany has already updated the field when it found a match.
        /// </summary>
        public int GetCompanyId(string cname)
        {
            Societe company = GetCompany(cname);
            if (company != null)
            {
                return company.id;
            }
            return 0;
        }
    }
}
