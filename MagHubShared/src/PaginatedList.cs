/*
 * A list holding the items of one page together with the page's index and the total page count,
 * computed from the overall item count and the page size.
 */
using System;
using System.Collections.Generic;

namespace MagHubShared
{
    public class PaginatedList<T> : List<T>
    {
        public int PageIndex { get; private set; }
        public int TotalPages { get; private set; }

        public PaginatedList(IEnumerable<T> items, int count, int pageIndex, int pageSize)
        {
            PageIndex = pageIndex;
            // Rounds up, e.g. 25 items at page size 10 give 3 pages.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);

            this.AddRange(items);
        }

        public bool HasPreviousPage
        {
            get
            {
                // Treats page 1 as the first page, so PageIndex is 1-based.
                return (PageIndex > 1);
            }
        }

        public bool HasNextPage
        {
            get
            {
                return (PageIndex < TotalPages);
            }
        }
        public static PaginatedList<T> Create(int count, IEnumerable<T> items, int pageIndex, int pageSize)
        {
            return new PaginatedList<T>(items, count, pageIndex, pageSize);
        }
    }
}
