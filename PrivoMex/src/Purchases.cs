/*
 * JSON contracts for uploaded files and documents. The files reply carries the uuids the server
 * assigns, and a document links one uuid either to a folder or to invoice data. WbConnect fills in
 * a Document and serializes it, then reads the replies into ListFiles and ResponseDocument.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrivoMex
{
    [DataContract]
    public class OneFile
    {
        [DataMember]
        public string file_uuid;
    }

    [DataContract]
    public class ListFiles
    {
        [DataMember]
        public List<OneFile> data;
    }

    [DataContract]
    public class Invoice
    {
        [DataMember]
        public string date;
        [DataMember]
        public string due_date;
        [DataMember]
        public int payment_status;
        /// <summary>
        /// A whole number; UploadDocument passes its int amount through unchanged.
        /// </summary>
        [DataMember]
        public int amount;
        [DataMember]
        public string third_name;
    }

    [DataContract]
    public class Document
    {
        [DataMember]
        public int id;
        [DataMember]
        public string file_uuid;
        [DataMember]
        public string name;
        [DataMember]
        public int status;
        [DataMember]
        public int folder_id;
        [DataMember]
        public string notes;
        [DataMember]
        public string[] keywords;
        [DataMember]
        public Invoice invoice;
    }

    [DataContract]
    public class ListDocuments
    {
        [DataMember]
        public List<Document> data;
    }
}
