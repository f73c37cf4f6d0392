/*
 * JSON contracts for folders: the fields of one folder, plus reply wrappers that hold a list of
 * folders or a single folder, used by WbConnect's folder lookups and folder creation.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PrivoMex
{
    [DataContract]
    public class OneFolder
    {
        [DataMember]
        public int id;
        [DataMember]
        public string name;
        [DataMember]
        public int type;
        [DataMember]
        public int position;
        [DataMember]
        public int parent_id;
    }

    [DataContract]
    public class ListFolders
    {
        [DataMember]
        public List<OneFolder> data;
    }

    [DataContract]
    public class ResponseFolder
    {
        [DataMember]
        public OneFolder data;
    }
}
