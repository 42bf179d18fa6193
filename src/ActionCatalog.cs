using System.Collections.Generic;

namespace FollowerTalk
{
    /// <summary>
    /// A description and the list of advertised action ids.
    /// `none` is always accepted, even when it is not listed.
    /// </summary>
    internal sealed class ActionCatalog
    {
        public ActionCatalog(string description, List<string> ids) { Description = description; Ids = ids; }
        public string Description { get; }
        public List<string> Ids { get; }
        /// <summary>
        /// 'none' passes even when unlisted; other ids must match an entry exactly, case included.
        /// </summary>
        public bool Contains(string id) { return id == "none" || Ids.Contains(id); }
    }
}
