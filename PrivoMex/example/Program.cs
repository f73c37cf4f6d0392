// Calls PrivoMex.WbConnect the way a COM caller would, one session from sign-in to sign-out.
// Usage: PrivoMexExample USER PASSWORD COMPANY FILE FOLDER
using System;
using PrivoMex;

class Program
{
    static void Main(string[] args)
    {
        var connect = new WbConnect();
        // Authentification takes a flag, then the user, password and company from the command
        // line. On false the program stops before making any other call.
        if (!connect.Authentification(true, args[0], args[1], args[2]))
        {
            Console.WriteLine("Sign-in failed.");
            return;
        }
        foreach (Societe company in connect.GetCompanies().data)
        {
            Console.WriteLine("Company {0}: {1}", company.id, company.identifier);
        }
        // An id of 0 and no folder are sent for a new document. The id returned here is passed
        // back below.
        int id = connect.UploadDocuments(args[3], 0, "", "Supplier", "2026-12-01", "2026-12-31", 120, "no folder", "invoice,december");
        Console.WriteLine("New document: {0}", id);
        Console.WriteLine("New document in {0}: {1}", args[4], connect.UploadDocuments(args[3], 0, args[4], "", "", "", 0, "in folder", "accountant"));
        // The same file is sent with the id from above and changed values, as an update of that
        // document.
        Console.WriteLine("Updated document: {0}", connect.UploadDocuments(args[3], id, "", "Supplier", "2026-12-01", "2027-01-15", 125, "updated", "invoice"));
        foreach (int status in new[] { 0, 3 })
        {
            foreach (Document document in connect.GetDocuments(status).data)
            {
                Console.WriteLine("Status {0}: document {1} {2} in folder {3}", status, document.id, document.name, document.folder_id);
            }
        }
        foreach (OneFolder folder in connect.GetFolders(0, "").data)
        {
            Console.WriteLine("Folder {0}: {1}", folder.id, folder.name);
        }
        // CloseSession ends the session that Authentification opened, so it comes last.
        Console.WriteLine("Signed out: {0}", connect.CloseSession());
    }
}
