/*
 * Pairs a selection clause with the data source it applies to.
 */
using Mars.Interfaces.Data;

namespace Mars.Core.Data.Entities
{
    public class Query
    {
        public ISelection SelectionClause { get; set; }
        
        public ISource Source { get; set; }
    }
}
