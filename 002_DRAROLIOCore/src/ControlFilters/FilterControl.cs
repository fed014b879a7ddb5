namespace DRAROLIO.Core.ControlFilters
{
    /// <summary>
    /// Describes one search filter and how it is shown.
    /// </summary>
    public class FilterControl
    {
        public FilterControl()
        {
            // New filters start visible.
            this.Hidden = false;
        }

        //
        // Name of filter.
        //
        public string Name { get; set; }

        //
        // User friendly title of filter.
        //
        public string Title { get; set; }

        //
        // Name of partial view of filter.
        //
        public string PartialName { get; set; }

        //
        // All possible values for filter.
        //
        public object Values { get; set; }

        //
        // The filter is visible in main view and not in More filters modal. .
        //
        public bool IsMainFilter { get; set; }

        //
        // Filter is always hidden. 
        //
        public bool Hidden { get; set; }
    }
}
