/*
 * A List<T> that also carries a page count, an item count and an optional version, all set by
 * callers and not computed from the list.
 */
using System.Collections.Generic;

namespace DRAROLIO.Control.Models
{
    public class PagedData<T> : List<T> where T: class
    {
        public PagedData() : base() {}
        public PagedData(IEnumerable<T> collection) : base(collection) { }

        public int PageCount { get; set; }

        public int ItemCount { get; set; }

        public long? DataVersion { get; set; }
    }
}
