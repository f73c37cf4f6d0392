/*
 * JSON contracts for the company list reply: each company's numeric id and the identifier used to
 * look it up.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrivoMex
{
    [DataContract]
    public class Societe
    {
        [DataMember]
        public int id;
        [DataMember]
        public string identifier;
    }

    [DataContract]
    public class ListeSocietes
    {
        [DataMember]
        public List<Societe> data;
    }
}
