/*
 * JSON contracts for user records: one user, a list reply and a single-user reply, which
 * GetUserProfile reads to get the current user.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrivoMex
{
    [DataContract]
    public class User
    {
        [DataMember]
        public int id;
        [DataMember]
        public string email;
        [DataMember]
        public string name;
    }

    [DataContract]
    public class ListUsers
    {
        [DataMember]
        public List<User> data;
    }

    [DataContract]
    public class ResponseUser
    {
        [DataMember]
        public User data;
    }
}
