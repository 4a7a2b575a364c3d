/*
 * Wraps a list of object response entries together with the status fields it inherits.
 */
using System.Collections.Generic;

namespace ObbeLix
{
    public class ObjectListModel : StatusModel
    {
        public List<ObjectResponseModel> Objects { get; set; }
    }
}
