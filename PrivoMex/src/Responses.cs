/*
 * JSON contracts for the token reply of the auth calls and for the single-document reply read by
 * the upload and existence checks.
 */
using System.Runtime.Serialization;

namespace PrivoMex
{
    [DataContract]
    public class Response
    {
        [DataMember]
        public string access_token;
        [DataMember]
        public string token_type;
        [DataMember]
        public int expires_in;
        [DataMember]
        public string refresh_token;
    }

    [DataContract]
    public class ResponseDocument
    {
        [DataMember]
        public Document data;
    }
}
